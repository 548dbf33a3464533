using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>Freeholders are peaceful local people. A first incidental hit only earns a warning; a bloody or repeated attack becomes a feud, and a bloody one raises the return-ride cost.</summary>
    internal static class SettlementPeace
    {
        private const float PeaceRadius = 100f;
        private const int BaseCost = 100;
        private const int MaxCost = 5000;
        private static readonly int WarningPlayerKey = "vnpc_feud_warning_player".GetStableHashCode();
        private static readonly int WarningAtKey = "vnpc_feud_warning_at".GetStableHashCode();
        private static readonly int LastNearKey = "vnpc_feud_last_near".GetStableHashCode();
        private static readonly int SeriousKey = "vnpc_feud_serious".GetStableHashCode();
        private static readonly int CostKey = "vnpc_feud_cost".GetStableHashCode();

        /// <summary>Return-ride ducat cost. An unset or zero cost falls back to the normal fee.</summary>
        internal static int Cost(ZDO banner)
        {
            // An unset key reads as BaseCost, and a stored 0 (as Forgive writes) is clamped up to
            // it. Values are held to 100..5000, so a stored 7000 reads as 5000.
            return banner == null ? BaseCost : Mathf.Clamp(banner.GetInt(CostKey, BaseCost), BaseCost, MaxCost);
        }

        /// <summary>Called after a confirmed hit. The first isolated event is an unnamed warning. A second hit by the same player, or any bloody hit, starts a serious feud.</summary>
        internal static void ReportHit(SettlementBanner marker, long playerId, string playerName, bool incidental, int seriousCost)
        {
            ZNetView view = marker != null ? marker.NetView : null;
            // Only the banner's owner writes feud state. Player id 0 is the "no hostile" value, so
            // it can never be a target.
            if (view == null || !view.IsValid() || !view.IsOwner() || playerId == 0L) return;
            ZDO banner = view.GetZDO();
            if (NpcSettlements.FactionOf(banner) != VikingFaction.Freeholders) return;

            long tick = ZNet.instance.GetTime().Ticks;
            long hostile = banner.GetLong(VikingNpc.HostileToKey, 0L);
            // The warning path applies only while no feud is active and the hit is incidental and
            // carries no blood cost.
            if (hostile == 0L && incidental && seriousCost <= 0)
            {
                // Identity persists in ZDO, so a server restart cannot silently
                // clear the one allowed unnamed warning.
                var previousAt = banner.GetLong(WarningAtKey, 0L);
                // With no stored warning, the age is treated as 1000 s, so the hit becomes a fresh
                // warning. Math.Max keeps a clock that steps backwards from giving a negative age.
                double age = previousAt > 0L ? TimeSpan.FromTicks(Math.Max(0L, tick - previousAt)).TotalSeconds : 1000.0;
                // Only one warning is held at a time. A hit by another player replaces it, and a
                // warning older than 60 s is reissued instead of escalating.
                if (banner.GetLong(WarningPlayerKey, 0L) != playerId || age > 60.0)
                {
                    banner.Set(WarningPlayerKey, playerId);
                    banner.Set(WarningAtKey, tick);
                    view.InvokeRPC(ZNetView.Everybody, "VNPC_FeudNotice", playerId, "$vnpc_feud_warning");
                    return;
                }
                // A repeat within 5 s is ignored. Between 5 and 60 s it falls through and starts a
                // feud.
                if (age < 5.0) return; // a warrior's multi-hit sweep, not a second peace event
            }

            // This is true when there is no feud or the feud is against a different player. That
            // player's earlier cost and seriousness are dropped.
            bool started = hostile != playerId;
            if (started)
            {
                banner.Set(SeriousKey, false);
                banner.Set(CostKey, BaseCost, false);
            }
            if (seriousCost > 0)
            {
                banner.Set(SeriousKey, true);
                // A bloody hit adds to the current cost, capped at MaxCost. Example: 100 + 300 =
                // 400, and a second such hit makes 700.
                banner.Set(CostKey, Mathf.Min(MaxCost, Cost(banner) + seriousCost), false);
            }
            banner.Set(VikingNpc.HostileToKey, playerId);
            banner.Set(VikingNpc.HostileNameKey, playerName ?? "");
            // This starts or extends the two-day-length absence timer that Tick checks.
            banner.Set(LastNearKey, tick);
            // The pending warning is cleared, so after peace the next incidental hit earns a new
            // warning.
            banner.Set(WarningAtKey, 0L);
            banner.Set(WarningPlayerKey, 0L);
            if (!started) return; // extending/escalating the current conflict needs no new cascade
            long uid = banner.GetLong(NpcSettlements.NpcUidKey, 0L);
            // Residents are matched by the banner's NPC uid against each NPC's owner id.
            foreach (var worker in VikingNpc.All.Where(n => n != null && n.NetView != null && n.NetView.IsValid() && n.IsFreeholderResident() && n.GetOwnerId() == uid).ToList())
                worker.NetView.InvokeRPC("VNPC_ProvokeSettlement", playerId, playerName ?? "");
            view.InvokeRPC(ZNetView.Everybody, "VNPC_FeudNotice", playerId, "$vnpc_npc_provoked");
        }

        /// <summary>Called by the settlement owner while a feud is active. Staying near the home banner (in person or through a hired follower) keeps the feud open; two day-lengths away from it clear it. A serious feud is never cleared here.</summary>
        internal static void Tick(SettlementBanner marker)
        {
            ZNetView view = marker != null ? marker.NetView : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO banner = view.GetZDO();
            if (NpcSettlements.FactionOf(banner) != VikingFaction.Freeholders) return;
            long playerId = banner.GetLong(VikingNpc.HostileToKey, 0L);
            // A serious feud stays open here. Only an explicit Forgive clears it.
            if (playerId == 0L || banner.GetBool(SeriousKey, false)) return;
            long tick = ZNet.instance.GetTime().Ticks;
            long lastNear = banner.GetLong(LastNearKey, 0L);
            // Peace is elapsed simulation time, not a wall-clock timeout. A
            // fortnight while the server is paused is not two fortnights to make
            // amends; the player's remaining time freezes with the world.
            double dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
            // A zero lastNear is never forgiven by timer; it gets stamped below instead. Example:
            // a 1800 s day means 3600 s away ends the feud.
            if (lastNear != 0L && TimeSpan.FromTicks(Math.Max(0L, tick - lastNear)).TotalSeconds >= dayLength * 2.0)
            {
                Forgive(marker, playerId);
                return;
            }
            // The feuding player standing within 100 m of the banner counts as near.
            bool present = Player.GetAllPlayers().Any(player => player != null && player.GetPlayerID() == playerId &&
                Vector3.Distance(player.transform.position, marker.transform.position) < PeaceRadius);
            if (!present)
            {
                foreach (var npc in VikingNpc.All)
                {
                    // A hired follower of that player also counts, but only if it is not a
                    // settlement resident.
                    if (npc == null || npc.NetView == null || !npc.NetView.IsValid() || !npc.IsHired() || npc.IsNpcResident() || npc.GetOwnerId() != playerId) continue;
                    if (Vector3.Distance(npc.transform.position, marker.transform.position) < PeaceRadius) { present = true; break; }
                }
            }
            // A missing timestamp is stamped now, so the absence countdown always has a start.
            if (present || lastNear == 0L) banner.Set(LastNearKey, tick);
        }

        /// <summary>Owner-side peace reset: clears the feud state and calms the settlement's residents.</summary>
        internal static void Forgive(SettlementBanner marker, long playerId)
        {
            ZNetView view = marker != null ? marker.NetView : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO banner = view.GetZDO();
            // This only ends a feud against the same player. A stale or mismatched id changes
            // nothing.
            if (NpcSettlements.FactionOf(banner) != VikingFaction.Freeholders || banner.GetLong(VikingNpc.HostileToKey, 0L) != playerId) return;
            banner.Set(VikingNpc.HostileToKey, 0L);
            banner.Set(VikingNpc.HostileNameKey, "");
            banner.Set(LastNearKey, 0L);
            banner.Set(SeriousKey, false);
            // A stored 0 reads back through Cost as BaseCost.
            banner.Set(CostKey, 0, false);
            banner.Set(WarningAtKey, 0L);
            banner.Set(WarningPlayerKey, 0L);
            long uid = banner.GetLong(NpcSettlements.NpcUidKey, 0L);
            foreach (var resident in VikingNpc.All.Where(n => n != null && n.NetView != null && n.NetView.IsValid() && n.IsFreeholderResident() && n.GetOwnerId() == uid).ToList())
                resident.NetView.InvokeRPC("VNPC_CalmSettlement", playerId);
            view.InvokeRPC(ZNetView.Everybody, "VNPC_FeudNotice", playerId, "$vnpc_feud_peace");
        }
    }
}
