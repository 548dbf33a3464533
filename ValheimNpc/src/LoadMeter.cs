using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Замер нагрузки (консоль: "vnpc_meter"). Временно вешает замеры на свои
/// методы — Harmony запускает наш обработчик ДО метода и ПОСЛЕ него,
/// разница и есть время его работы. Через 15 секунд реального времени
/// Harmony снимает замеры, а в журнал выводится самое тяжёлое.
/// </summary>
internal static class LoadMeter {
	/// <summary>
	/// Measuring window in real seconds. Update compares it against realtimeSinceStartup, so the
	/// game's time scale does not stretch or shrink it.
	/// </summary>
	private const float Seconds = 15f;

	private static Harmony s_harmony;
	private static float s_until;
	private static float s_startedAt;
	private static int s_startFrame;
	private static int s_scans;
	private static int s_hits;

	// Начала имён методов викинга, которые меряются.
	private static readonly string[] VikingPrefixes = new[] {
		"Update", "Drive", "Find", "Select", "Hold", "Steer", "Sense", "Scan", "Tick",
		"Refresh", "Collect", "Spot", "Plan"
	};

	// Имена методов остальных классов мода, которые меряются.
	private static readonly string[] OtherNames = new[] {
		"Update", "LateUpdate", "FixedUpdate", "Tick", "WorldTick", "Prefix",
		"Postfix", "Get"
	};

	// Время методов под замером: метод → (такты, вызовы).
	private static readonly Dictionary<MethodBase, (long ticks, int calls)> s_stats = new();

	/// <summary>
	/// The Harmony instance doubles as the running flag. It exists only from Start until Update
	/// writes the report.
	/// </summary>
	internal static bool Running => s_harmony != null;

	/// <summary>Запускает замер. Возвращает текст ответа.</summary>
	internal static string Start() {
		// While a measurement runs, a second start is refused instead of patching the same methods
		// again.
		if (Running) { return "$vnpc_test_meter_busy"; }

		s_stats.Clear();
		s_harmony = new Harmony("com.valheimnpc.vikings.loadmeter");
		var before = new HarmonyMethod(typeof(LoadMeter), nameof(Before));
		var after = new HarmonyMethod(typeof(LoadMeter), nameof(After));
		int patched = 0;
		foreach (var method in Targets()) {
			try {
				s_harmony.Patch(method, prefix: before, postfix: after);
				patched++;
			} catch (System.Exception error) {
				// A method Harmony cannot patch is logged and skipped. The reported count covers
				// only the methods actually patched.
				Plugin.Log.LogDebug("Замер: не вышло " + method.DeclaringType?.Name + "." + method.Name + ": " + error.Message);
			}
		}

		s_startedAt = Time.realtimeSinceStartup;
		s_until = Time.realtimeSinceStartup + Seconds;
		s_startFrame = Time.frameCount;
		// The scan counters are stored here so the report shows only the scans made during the
		// window.
		s_scans = AreaScan.Scans;
		s_hits = AreaScan.Hits;
		Plugin.Log.LogInfo($"Замер нагрузки: начат, функций под часами {patched}, {Seconds:0} с");
		return "$vnpc_test_meter_started";
	}

	/// <summary>
	/// Методы под замер: методы викинга с именами из VikingPrefixes, методы
	/// остальных классов мода с именами из OtherNames и методы движка
	/// MonsterAI.UpdateAI и BaseAI.FindEnemy.
	/// </summary>
	private static IEnumerable<MethodInfo> Targets() {
		foreach (var type in typeof(Plugin).Assembly.GetTypes()) {
			if (type == typeof(LoadMeter) || type.IsGenericTypeDefinition || type.IsInterface) {
				continue;
			}
			bool viking = type == typeof(VikingNpc);
			foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
				// Methods without an IL body cannot be patched, nor can open generic methods.
				if (method.IsAbstract || method.IsGenericMethodDefinition || method.ContainsGenericParameters || method.GetMethodBody() == null) {
					continue;
				}
				// Итераторы, служебные методы (свойства, события) и методы,
				// созданные компилятором (имя с <), не меряем.
				if (typeof(System.Collections.IEnumerable).IsAssignableFrom(method.ReturnType) || typeof(System.Collections.IEnumerator).IsAssignableFrom(method.ReturnType) || method.IsSpecialName || method.Name.Contains("<")) {
					continue;
				}
				// Viking methods match by name prefix. All other classes match by exact name.
				if (viking ? VikingPrefixes.Any(prefix => method.Name.StartsWith(prefix, System.StringComparison.Ordinal)) : OtherNames.Contains(method.Name)) {
					yield return method;
				}
			}
		}

		yield return AccessTools.Method(typeof(MonsterAI), "UpdateAI");
		yield return AccessTools.Method(typeof(BaseAI), "FindEnemy");
	}

	/// <summary>
	/// The start timestamp goes to After through Harmony's __state, so nested and recursive calls
	/// each keep their own start.
	/// </summary>
	private static void Before(out long __state) {
		__state = Stopwatch.GetTimestamp();
	}

	private static void After(long __state, MethodBase __originalMethod) {
		// Elapsed time includes everything the method called. Callers and callees overlap, so the
		// rows add up to more than the real total.
		long elapsed = Stopwatch.GetTimestamp() - __state;
		// On the first call TryGetValue leaves the default (0, 0), so the first sample starts from
		// zero.
		s_stats.TryGetValue(__originalMethod, out var stat);
		s_stats[__originalMethod] = (stat.ticks + elapsed, stat.calls + 1);
	}

	/// <summary>Подсчитывает результат и снимает замеры. Вызывается каждый кадр.</summary>
	internal static void Update() {
		if (!Running || Time.realtimeSinceStartup < s_until) { return; }

		// UnpatchSelf removes only the patches with this Harmony id. The mod's own patches stay in
		// place.
		s_harmony.UnpatchSelf();
		s_harmony = null;

		// The 0.1 s floor guards the divisions below. For example, 3,000,000 ticks at 0.0001 ms
		// per tick over 15 s gives 20 ms per second.
		float seconds = Mathf.Max(0.1f, Time.realtimeSinceStartup - s_startedAt);
		int frames = Time.frameCount - s_startFrame;
		double msPerTick = 1000.0 / Stopwatch.Frequency;
		// Rows are sorted by milliseconds per second of run time, and only the 40 heaviest are
		// kept.
		var rows = s_stats.Select(entry => (
				name: entry.Key.DeclaringType?.Name + "." + entry.Key.Name,
				ms: entry.Value.ticks * msPerTick / seconds,
				calls: entry.Value.calls / seconds))
			.OrderByDescending(row => row.ms)
			.Take(40)
			.ToList();

		var report = new StringBuilder();
		report.AppendLine($"Замер нагрузки: {seconds:0.0} с, кадров {frames} (FPS ≈ {frames / seconds:0}), режим {Performance.Current}, " +
			$"викингов рядом {VikingNpc.All.Count()}, снимков области {AreaScan.Scans - s_scans} (из готового {AreaScan.Hits - s_hits})");
		report.AppendLine("  мс в секунду | вызовов в секунду | функция (время — вместе с тем, что она вызвала)");
		foreach (var row in rows) {
			report.AppendLine($"  {row.ms,8:0.00} | {row.calls,8:0} | {row.name}");
		}
		Plugin.Log.LogInfo(report.ToString());

		string top = string.Join(", ", rows.Take(3).Select(row => $"{row.name} {row.ms:0.0}"));
		Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vnpc_test_meter_done") + $" FPS ≈ {frames / seconds:0}. {top}");
		s_stats.Clear();
	}
}
