using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Ранение игрока вместо смерти: вместо экрана смерти игрок лежит и ждёт,
/// пока его поднимут. Состояние (лежит или нет) хранится на его ZDO — так
/// его видят все: викинги и другие игроки могут его поднять.
/// </summary>
internal static class PlayerDowned {
	// Выходом из игры рана не отменяется: оставшиеся секунды
	// сохраняются и восстанавливаются при входе.
	private const string SavedLeftKey = "vnpc_downed_left";
	// Сколько секунд держать прыжок, чтобы сдаться.
	private const float GiveUpSeconds = 2f;
	/// <summary>
	/// Fraction of max health restored on revive. With 200 max health, the player gets at least 50.
	/// </summary>
	private const float RevivedHealth = 0.25f;
	/// <summary>
	/// A stable hash keeps the ZDO key the same on every client.
	/// </summary>
	internal static readonly int DownedKey = "vnpc_player_downed".GetStableHashCode();
	private static readonly AccessTools.FieldRef<Player, bool> s_crouchToggled =
		AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
	private static readonly System.Action<Player> s_stopEmote =
		AccessTools.MethodDelegate<System.Action<Player>>(AccessTools.Method(typeof(Player), "StopEmote"));

	// Лежачие игроки; список обновляется раз в четверть секунды.
	private static readonly HashSet<Character> s_downed = new();
	private static Player s_downedPlayer;
	private static float s_downedAt = -1f;
	private static float s_giveUpSince = -1f;
	private static float s_scanAt;
	/// <summary>
	/// Set by Die so that the next death gets past TryKnockDown. Update resets it once the player
	/// is actually dead.
	/// </summary>
	private static bool s_allowDeath;
	// Когда снова поставить позу на коленях (не чаще раза в полсекунды).
	private static float s_kneelAt;

	/// <summary>
	/// s_downedAt is -1 when the player is not downed. Any value of 0 or more is the time the
	/// player went down.
	/// </summary>
	internal static bool LocalDowned => s_downedAt >= 0f;
	internal static bool IsDowned(Character character) => character != null && s_downed.Contains(character);
	internal static IEnumerable<Character> Downed => s_downed;

	/// <summary>Возвращает true, если смерть отменена и игрок ранен.</summary>
	internal static bool TryKnockDown(Player player) {
		// Returning false lets the death happen. That covers a death allowed by Die, the feature
		// being off (null or at most 0 seconds), and a player who is already dead.
		if (s_allowDeath || Plugin.PlayerDownedSeconds == null || Plugin.PlayerDownedSeconds.Value <= 0f || player.IsDead()) { return false; }
		// If the player is already downed, death is still cancelled, but the timer is not
		// restarted.
		if (LocalDowned) { return true; }

		s_downedPlayer = player;
		s_downedAt = Time.time;
		s_giveUpSince = -1f;
		SetFlag(player, true);
		s_crouchToggled(player) = false;
		s_kneelAt = 0f;
		player.Message(MessageHud.MessageType.Center, "$vnpc_player_downed_start");
		Plugin.Log.LogInfo("Игрок ранен: ждёт помощи");
		return true;
	}

	/// <summary>Локальный игрок поднят. Вызывать только для локального игрока.</summary>
	internal static void Revive(Player player) {
		// This only changes the local player's own state. Other clients get the request by RPC.
		if (!LocalDowned || player == null || player != Player.m_localPlayer) { return; }
		Clear(player);
		// Health is raised to at least a quarter of max and is never lowered.
		player.SetHealth(Mathf.Max(player.GetHealth(), player.GetMaxHealth() * RevivedHealth));
		player.Message(MessageHud.MessageType.Center, "$vnpc_player_revived");
		Plugin.Log.LogInfo("Игрок поднят");
	}

	private static void Die(Player player) {
		// Order matters. Clear drops the downed state, and s_allowDeath must be set before
		// SetHealth(0), or the death would be cancelled again.
		Clear(player);
		s_allowDeath = true;
		player.SetHealth(0f);
		Plugin.Log.LogInfo("Игрок ранен — помощь не пришла (или сдался): смерть");
	}

	private static void Clear(Player player) {
		s_downedAt = -1f;
		s_giveUpSince = -1f;
		s_downedPlayer = null;
		if (player != null) {
			// The saved remainder is removed so the next login does not resume the downed state.
			player.m_customData.Remove(SavedLeftKey);
			SetFlag(player, false);
			s_stopEmote(player);
			s_crouchToggled(player) = false;
		}
		DownedHud.Hide();
	}

	// Игрок вышел раненым: отсчёт продолжается с сохранённого остатка.
	private static void Resume(Player player, string saved) {
		float limit = Plugin.PlayerDownedSeconds.Value;
		// If the feature is off or the saved value does not parse, the key is dropped and the
		// player stays normal.
		if (limit <= 0f || !float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out float left)) {
			player.m_customData.Remove(SavedLeftKey);
			return;
		}
		// Остаток — не меньше 10 с и не больше полного срока.
		left = Mathf.Clamp(left, 10f, limit);
		s_downedPlayer = player;
		// The start time is back-dated so Update computes the same remainder. With a limit of 60 s
		// and 25 s left, the start is 35 s in the past.
		s_downedAt = Time.time - (limit - left);
		s_giveUpSince = -1f;
		s_kneelAt = 0f;
		SetFlag(player, true);
		player.SetHealth(1f);
		player.Message(MessageHud.MessageType.Center, "$vnpc_player_downed_start");
		Plugin.Log.LogInfo($"Игрок вошёл раненым: ждёт помощи ещё {left:0} с");
	}

	private static void SetFlag(Player player, bool downed) {
		var znv = player.GetComponent<ZNetView>();
		// Only the owner writes the flag. Every other client just reads it.
		if (znv != null && znv.IsValid() && znv.IsOwner()) { znv.GetZDO().Set(DownedKey, downed); }
	}

	// Поза на коленях ставится заново не чаще раза в полсекунды, если игрок
	// не в эмоции; первый раз — сразу.
	private static void KeepKneeling(Player player) {
		if (Time.time < s_kneelAt || player.InEmote()) { return; }
		s_kneelAt = Time.time + 0.5f;
		player.StartEmote("kneel", true);
	}

	/// <summary>Обнаружение состояния и ввод при ранении.</summary>
	internal static void Update() {
		// Лежачих ищем по флагу на ZDO каждого игрока.
		if (Time.time >= s_scanAt) {
			// Rescanned every 0.25 s. Between scans, s_downed may be up to a quarter second stale.
			s_scanAt = Time.time + 0.25f;
			s_downed.Clear();
			foreach (var other in Player.GetAllPlayers()) {
				var znv = other != null ? other.GetComponent<ZNetView>() : null;
				if (znv != null && znv.IsValid() && !other.IsDead() && znv.GetZDO().GetBool(DownedKey, false)) {
					s_downed.Add(other);
				}
			}
		}

		Player player = Player.m_localPlayer;
		// If the local player object changed while downed, the state is reset without touching the
		// old object.
		if (LocalDowned && player != s_downedPlayer) { Clear(null); }
		if (player == null) { DownedHud.Hide(); return; }

		// Пропущенная смерть состоялась — снова перехватываем.
		if (s_allowDeath && player.IsDead()) { s_allowDeath = false; }

		// A saved remainder resumes only for a living player who is not already downed.
		if (!LocalDowned && !player.IsDead() && player.m_customData.TryGetValue(SavedLeftKey, out string saved)) {
			Resume(player, saved);
		}

		if (!LocalDowned) { UpdateHelpOther(player); return; }

		// If the player died some other way while downed, the state is just cleared.
		if (player.IsDead()) { Clear(player); return; }

		float limit = Plugin.PlayerDownedSeconds.Value;
		float left = limit - (Time.time - s_downedAt);

		if (ZInput.GetButton("Jump") ? true : ZInput.GetButton("JoyJump")) {
			if (s_giveUpSince < 0f) { s_giveUpSince = Time.time; }
		} else {
			s_giveUpSince = -1f;
		}

		// Give-up progress runs from 0 to 1. Holding jump for 1 s gives 0.5.
		float giveUp = s_giveUpSince >= 0f ? (Time.time - s_giveUpSince) / GiveUpSeconds : 0f;
		if (left <= 0f || giveUp >= 1f) {
			Die(player);
			return;
		}

		KeepKneeling(player);
		// Saved every frame and rounded up (12.3 becomes "13"), so logging out keeps the
		// remainder. Resume clamps it to at least 10 s.
		player.m_customData[SavedLeftKey] = Mathf.CeilToInt(left).ToString(CultureInfo.InvariantCulture);
		DownedHud.ShowDowned(left, limit, giveUp, VikingNpc.RescuerName(player));
	}

	// Игрок поднимает раненого другого игрока рядом, удерживая «Использовать».
	private const float HelpRange = 2.5f;
	private const float HelpSeconds = 2f;
	private static Player s_helping;
	private static float s_helpSince = -1f;

	private static void UpdateHelpOther(Player player) {
		Player target = null;
		if (s_downed.Count > 0 && !player.IsDead() && GameCamera.instance != null) {
			var from = GameCamera.instance.transform;
			// The target is the nearest downed player within HelpRange and within 35° of the
			// camera's forward direction.
			float best = HelpRange;
			foreach (var candidate in s_downed) {
				if (!(candidate is Player other) || other == player) { continue; }
				float distance = Vector3.Distance(other.GetCenterPoint(), player.GetCenterPoint());
				if (distance <= best && Vector3.Angle(from.forward, other.GetCenterPoint() - from.position) < 35f) {
					best = distance;
					target = other;
				}
			}
		}

		if (target == null) {
			s_helping = null;
			s_helpSince = -1f;
			DownedHud.Hide();
			return;
		}

		bool holding = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
		// Новая цель или отпущенная кнопка — счёт заново.
		if (target != s_helping || !holding) {
			s_helping = target;
			s_helpSince = holding ? Time.time : -1f;
		} else if (s_helpSince < 0f) {
			s_helpSince = Time.time;
		}

		// Help progress runs from 0 to 1 over HelpSeconds.
		float p = s_helpSince >= 0f ? (Time.time - s_helpSince) / HelpSeconds : 0f;
		if (p >= 1f) {
			RequestRevive(target);
			player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$vnpc_player_helped"), target.GetPlayerName()));
			Plugin.Log.LogInfo("Игрок поднял раненого игрока " + target.GetPlayerName());
			s_helping = null;
			s_helpSince = -1f;
			DownedHud.Hide();
			return;
		}

		DownedHud.ShowHelping(target.GetPlayerName(), p);
	}

	/// <summary>Просит игрока подняться: локально — сразу; чужому — RPC его клиенту.</summary>
	internal static void RequestRevive(Player player) {
		if (player == Player.m_localPlayer) { Revive(player); return; }
		var znv = player.GetComponent<ZNetView>();
		if (znv != null && znv.IsValid()) {
			// Routed to the owner of the downed player's ZDO. The receiver then checks the player
			// id.
			ZRoutedRpc.instance.InvokeRoutedRPC(znv.GetZDO().GetOwner(), "VNPC_PlayerRevive", player.GetPlayerID());
		}
	}

	internal static void RegisterRpcs() {
		ZRoutedRpc.instance.Register<long>("VNPC_PlayerRevive", RPC_Revive);
	}

	private static void RPC_Revive(long sender, long playerId) {
		Player player = Player.m_localPlayer;
		// Only the client whose local player has this id revives itself.
		if (player != null && player.GetPlayerID() == playerId) { Revive(player); }
	}
}

// Лежачий не ходит, не атакует, не жмет ничего.
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class PlayerDownedControlsPatch {
	private static void Prefix(Player __instance, ref Vector3 movedir,
		ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
		ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
		ref bool run, ref bool autoRun, ref bool dodge) {
		// Only the local player's controls are zeroed, and only while downed.
		if (__instance != Player.m_localPlayer || !PlayerDowned.LocalDowned) { return; }
		movedir = Vector3.zero;
		attack = attackHold = secondaryAttack = secondaryAttackHold = false;
		block = blockHold = jump = crouch = run = autoRun = dodge = false;
	}
}

// Лежачий не взаимодействует с миром и не пользуется вещами.
[HarmonyPatch(typeof(Player), "Interact")]
internal static class PlayerDownedInteractPatch {
	private static bool Prefix(Player __instance) {
		// Returning false skips the original method for the downed local player.
		return !PlayerDowned.LocalDowned || __instance != Player.m_localPlayer;
	}
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class PlayerDownedUseItemPatch {
	private static bool Prefix(Humanoid __instance) {
		return !PlayerDowned.LocalDowned || __instance != Player.m_localPlayer;
	}
}
