using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Мини-карта: викинги — пинами с именем над ними (IT, 88), посёлки — пинами с названием.
/// Тип работы — иконка самого пина (IT, 134): у работника — как у того же типа на странице
/// статуса: молот добытчика или щит защитника; у торговца — монеты, у спутника — меч.
/// </summary>
internal static class RosterPins
{
    // Свои загруженные викинги — раз в секунду по объектам (IT, 88); список с сервера —
    // раз в 5 с; посёлки — раз в 10 с.
    private const float LocalSeconds = 1f;
    private const float ServerSeconds = 5f;
    private const float SettlementSeconds = 10f;

    /// <summary>
    /// Keyed by ZDOID so the local scan and the server list update the same pin. Each viking never
    /// gets two pins.
    /// </summary>
    private static readonly Dictionary<ZDOID, Minimap.PinData> s_vikingPins = new Dictionary<ZDOID, Minimap.PinData>();
    private static readonly List<Minimap.PinData> s_settlementPins = new List<Minimap.PinData>();
    private static Minimap s_map; // пины исчезли с новой карты — забудем (IT, 138)
    // Первый запрос к серверу — через 2 с после входа.
    private static float s_localTimer, s_serverTimer = 2f, s_settlementTimer = 2f;

    /// <summary>Запросить пины викингов и посёлков сейчас же.</summary>
    public static void RefreshNow()
    {
        s_serverTimer = 0f;
        s_settlementTimer = 0f;
    }

    private enum PinKind { Companion, Worker, Guard, Trader }
    /// <summary>
    /// Holds the kind last applied to each pin object. It is cleared together with the viking pins
    /// so no dead PinData stays as a key.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, PinKind> s_pinKinds = new Dictionary<Minimap.PinData, PinKind>();

    /// <summary>Иконка пина по типу; тот же тип уже стоит — ничего не трогаем.</summary>
    private static void SetKind(Minimap.PinData pin, PinKind kind)
    {
        // Skips only when the same kind is already applied and the icon is still set. A pin whose
        // m_icon became null gets its icon again.
        if (pin == null || s_pinKinds.TryGetValue(pin, out PinKind current) && current == kind && pin.m_icon != null)
        {
            return;
        }

        Sprite icon = kind switch
        {
            PinKind.Worker => VikingUi.Icon("Hammer"),
            PinKind.Guard => VikingUi.Icon("ShieldBanded|ShieldWood"),
            PinKind.Trader => VikingUi.Icon("Coins"),
            _ => VikingUi.Icon("SwordBronze|SwordIron"),
        };
        // The sprite was not found, so the kind is not recorded and the next call tries again.
        if (icon == null)
        {
            return;
        }
        s_pinKinds[pin] = kind;
        pin.m_icon = icon;
        if (pin.m_iconElement != null)
        {
            pin.m_iconElement.sprite = icon;
        }
    }

    public static void Update()
    {
        // A new Minimap instance makes every stored pin stale, so all three collections are
        // dropped. This runs before the null check, so a null map also clears them.
        if (Minimap.instance != s_map)
        {
            s_vikingPins.Clear();
            s_pinKinds.Clear();
            s_settlementPins.Clear();
            s_map = Minimap.instance;
        }
        Player player = Player.m_localPlayer;
        // Timers do not tick while there is no map or player. The first requests still wait their
        // 2 s after the player appears.
        if (s_map == null || player == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        float dt = Time.deltaTime;

        // Викинги: выключено в настройках — их пины убираем.
        if (Plugin.MapPinsVikings.Value)
        {
            s_localTimer -= dt;
            if (s_localTimer <= 0f)
            {
                // Reset to the full period, not added, so overshoot is dropped. For example, a
                // timer at -0.2 becomes 1.0, not 0.8.
                s_localTimer = LocalSeconds;
                MoveLoadedPins(player);
            }
            s_serverTimer -= dt;
            if (s_serverTimer <= 0f)
            {
                s_serverTimer = ServerSeconds;
                Roster.Request(player, SyncVikingPins); // ответ сервера — в SyncVikingPins (IT, 87)
            }
        }
        else
        {
            if (s_vikingPins.Count > 0)
            {
                foreach (Minimap.PinData pin in s_vikingPins.Values)
                {
                    s_map.RemovePin(pin);
                }
                s_vikingPins.Clear();
                // Only viking pins are ever kinded, so clearing the whole map of kinds is enough.
                s_pinKinds.Clear();
            }
        }

        // Посёлки: раз в 10 с перечитываем (IT, 63, 85)
        if (Plugin.MapPinsSettlements.Value)
        {
            s_settlementTimer -= dt;
            if (s_settlementTimer <= 0f)
            {
                s_settlementTimer = SettlementSeconds;
                Settlements.Request(ReplaceSettlementPins);
            }
        }
        else
        {
            ClearSettlementPins();
        }
    }

    /// <summary>Каждый свой загруженный викинг — пин на его месте; нового — на карту.</summary>
    private static void MoveLoadedPins(Player player)
    {
        foreach (VikingNpc viking in VikingNpc.All)
        {
            // Only this player's own valid vikings are moved here. The rest come from the server
            // list.
            if (viking == null || !viking.NetView.IsValid() || !viking.IsOwnedBy(player))
            {
                continue;
            }

            ZDOID id = viking.NetView.GetZDO().m_uid;
            if (s_vikingPins.TryGetValue(id, out Minimap.PinData pin))
            {
                pin.m_pos = viking.transform.position;
            }
            else
            {
                // Icon3 is only the starting type. SetKind replaces the sprite right after.
                s_vikingPins[id] = pin = s_map.AddPin(viking.transform.position, Minimap.PinType.Icon3, viking.GetDisplayName(), false, false);
            }
            SetKind(pin, viking.IsTrader() ? PinKind.Trader : viking.GetJob() == VikingJob.Guard ? PinKind.Guard : viking.IsWorker() ? PinKind.Worker : PinKind.Companion);
        }
    }

    /// <summary>Список викингов с сервера: каждый пин на месте; ушедший — с карты.</summary>
    private static void SyncVikingPins(List<Roster.Entry> entries)
    {
        // The reply can arrive after the map was replaced or the setting turned off. Adding pins
        // then would put them on a dead map or against the setting.
        if (Minimap.instance == null || Minimap.instance != s_map || !Plugin.MapPinsVikings.Value)
        {
            return;
        }
        // Ids missing from this reply lose their pins, including those added by MoveLoadedPins. An
        // empty reply clears all viking pins.
        HashSet<ZDOID> alive = new HashSet<ZDOID>();
        foreach (Roster.Entry e in entries)
        {
            alive.Add(e.Id);
            GameObject loaded = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(e.Id) : null;
            // A loaded instance gives a fresher position than the one stored on the server.
            Vector3 pos = loaded != null ? loaded.transform.position : e.Position;
            if (s_vikingPins.TryGetValue(e.Id, out Minimap.PinData pin))
            {
                pin.m_pos = pos;
            }
            else
            {
                s_vikingPins[e.Id] = pin = s_map.AddPin(pos, Minimap.PinType.Icon3, Localization.instance.Localize(e.Name), false, false);
            }
            // A null role counts as empty and yields Worker or Companion.
            string role = e.Role ?? "";
            SetKind(pin, role.StartsWith("$vnpc_role_trader") ? PinKind.Trader : e.Worker && role.Contains("$vnpc_job_guard") ? PinKind.Guard : e.Worker ? PinKind.Worker : PinKind.Companion);
        }

        // ToList takes a snapshot because the dictionary is changed inside the loop.
        foreach (ZDOID id in s_vikingPins.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            s_map.RemovePin(s_vikingPins[id]);
            // The kind is removed while the id still maps to its pin.
            s_pinKinds.Remove(s_vikingPins[id]);
            s_vikingPins.Remove(id);
        }
    }

    /// <summary>Новый список посёлков: старые пины с карты, новые — на место (IT, 63).</summary>
    private static void ReplaceSettlementPins(List<Settlements.Info> list)
    {
        if (Minimap.instance == null || Minimap.instance != s_map || !Plugin.MapPinsSettlements.Value)
        {
            return;
        }
        // Full replace with no diff, so every settlement pin is re-added each period.
        ClearSettlementPins();
        foreach (Settlements.Info info in list)
        {
            s_settlementPins.Add(s_map.AddPin(info.Position, Minimap.PinType.Icon1, Localization.instance.Localize(info.Name), false, false));
        }
    }

    private static void ClearSettlementPins()
    {
        // Without a map the pins can only be forgotten.
        if (Minimap.instance != null)
        {
            foreach (Minimap.PinData pin in s_settlementPins)
            {
                Minimap.instance.RemovePin(pin);
            }
        }
        s_settlementPins.Clear();
    }
}
