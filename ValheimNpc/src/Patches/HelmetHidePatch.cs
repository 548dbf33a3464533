using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    // Hides the helmet of the local player's own NPCs when the HideHelmets option is on.
    // Cosmetic hats are never treated as helmets. The prefix only acts for NPCs owned by
    // the local player and only on this client; nothing is synced.
    [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
    internal static class HideHelmetPatch
    {
        private static readonly AccessTools.FieldRef<VisEquipment, int> s_helmetHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");

        private static void Prefix(VisEquipment __instance, ref int hash)
        {
            // A hash of 0 means no helmet, so there is nothing to hide. Cosmetic hats always pass
            // through unchanged.
            if (hash == 0 || !Plugin.HideHelmets.Value ||
                Player.m_localPlayer == null || VikingNpc.IsCosmeticHat(hash)) return;
            var character = __instance.GetComponent<Character>();
            if (character != null && VikingNpc.TryGet(character, out var info) &&
                info.IsOwnedBy(Player.m_localPlayer))
                hash = 0; // remember it as "none", so a re-apply cannot re-equip the model
        }

        // Puts the cached helmet hash of every NPC out of sync, so the next equipment
        // update applies the helmet again instead of treating it as unchanged.
        internal static void Refresh()
        {
            foreach (var info in VikingNpc.All)
            {
                var visEquipment = info != null && info.Character != null
                    ? info.Character.GetComponent<VisEquipment>() : null;
                // -1 differs from the 0 stored for a hidden helmet, so the next SetHelmetEquipped
                // call runs fully again.
                if (visEquipment != null) s_helmetHash(visEquipment) = -1;
            }
        }
    }

    // Keeps a duel non-lethal: damage between duel partners (or during the duel grace
    // period) is scaled so the target is left with at least 10% of its max health. A
    // target already at or below that line takes no damage from the hit at all.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class DuelDamageCapPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null ||
                (!VikingNpc.IsDuelPair(hit.GetAttacker(), __instance) &&
                 !VikingNpc.InDuelGrace(hit.GetAttacker(), __instance))) return;
            var total = hit.GetTotalDamage();
            if (total <= 0f) return;
            // Floor is the health above 10% of max. Scaling the whole hit by floor/total leaves
            // exactly that 10%. For example, max 100 and health 50 give a floor of 40, so a hit of
            // 80 is scaled by 0.5 to 40 and leaves 10. A hit of 30 stays at the full 1.
            var floor = __instance.GetHealth() - __instance.GetMaxHealth() * 0.1f;
            // Modify scales every damage type of the hit by the same factor. A floor at or below
            // zero turns the whole hit into 0.
            hit.m_damage.Modify(floor <= 0f ? 0f : Mathf.Min(1f, floor / total));
        }
    }
    // Map pins marking escorted NPCs. Each pin is kept per NPC together with the time
    // its escort ends; a periodic sweep removes pins that have run out or whose NPC
    // is now escorted for another player.
    internal static class EscortPins
    {
        private static readonly System.Collections.Generic.Dictionary<ZDOID, (Minimap.PinData Pin, long Until)> s_pins =
            new System.Collections.Generic.Dictionary<ZDOID, (Minimap.PinData, long)>();
        private static float s_checkAt;

        // until: ticks, past which the escort is over and the pin must not outlive it.
        internal static void Add(ZDOID viking, UnityEngine.Vector3 at, string name, long until)
        {
            // Any earlier pin for this NPC is removed first, so a second Add replaces the pin
            // instead of leaving the old one on the map.
            Remove(viking);
            if (Minimap.instance == null) return; // pins only exist with the map in
            var pin = Minimap.instance.AddPin(at, Minimap.PinType.Icon3,
                Localization.instance.Localize("$vnpc_escort_pin " + name), false, false, 0L,
                default(Splatform.PlatformUserID));
            s_pins[viking] = (pin, until);
        }

        internal static void Remove(ZDOID viking)
        {
            if (!s_pins.TryGetValue(viking, out var p)) return;
            Minimap.instance?.RemovePin(p.Pin);
            s_pins.Remove(viking);
        }

        // Every 2 s: drops pins more than 10 minutes past their escort's end, and pins
        // whose loaded NPC is escorted for a player other than the local one.
        internal static void Tick()
        {
            // s_checkAt limits the sweep to once every 2 s.
            if (s_pins.Count == 0 || UnityEngine.Time.time < s_checkAt || ZNet.instance == null) return;
            s_checkAt = UnityEngine.Time.time + 2f;
            var now = ZNet.instance.GetTime().Ticks;
            // With no local player this is 0, so any NPC escorted for some player counts as
            // someone else's.
            var localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // The keys are copied first because Remove changes s_pins inside the loop.
            foreach (var id in System.Linq.Enumerable.ToList(s_pins.Keys))
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                // A pin is kept for 600 s (10 minutes) past its escort's end. The other-player
                // check only applies while the NPC is loaded here, so an unloaded NPC keeps its
                // pin until the time runs out.
                if (now > s_pins[id].Until + System.TimeSpan.FromSeconds(600).Ticks ||
                    (zdo != null && zdo.GetLong(VikingNpc.EscortPlayerKey, 0L) != localId &&
                     ZNetScene.instance.FindInstance(id) != null))
                    Remove(id);
            }
        }
    }
    // Lets a player call one of their workers from inside the settlement the worker
    // lives in. The client asks the server, which checks the request and the worker's
    // state and then forwards the call to the worker's owner.
    internal static class WorkerCall
    {
        public static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<long, ZDOID>("VNPC_WorkerCallRequest", RPC_Request);
        }

        public static void Request(Player player, ZDOID worker)
        {
            if (player != null)
                ZRoutedRpc.instance?.InvokeRoutedRPC("VNPC_WorkerCallRequest",
                    player.GetPlayerID(), worker);
        }

        private static void Reply(long peer, string text)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "VNPC_RosterMessage", text);
        }

        private static void RPC_Request(long sender, long playerId, ZDOID id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return; // owner only
            // Local requests are checked against the local player. Remote ones are checked against
            // the player of the sending peer. Either way, a request can only name the player who
            // sent it.
            if (sender == ZNet.GetUID()) // a local call is trusted with the instance's own id
            {
                // Local call: the local player must be the one named by playerId.
                if (Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != playerId) return;
            }
            else
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_playerID != playerId) return;
            }
            var player = Player.GetPlayer(playerId);
            var zdo = ZDOMan.instance?.GetZDO(id);
            // Only the named player's own worker can be called, and only if it is not hostile, not
            // a trader, has a job or worker flag, and has a base.
            if (player == null || zdo == null || zdo.GetLong(VikingNpc.OwnerIdKey, 0) != playerId ||
                zdo.GetLong(VikingNpc.HostileToKey, 0) != 0 ||
                !(zdo.GetBool(VikingNpc.WorkerKey, false) ||
                  zdo.GetInt(VikingNpc.JobKey, 0) != 0) ||
                zdo.GetBool(VikingNpc.TraderKey, false) || !zdo.GetBool(VikingNpc.HasBaseKey, false))
            {
                Reply(sender, "$vnpc_roster_call_unavailable");
                return;
            }
            var abode = zdo.GetVec3(VikingNpc.BaseKey, default);
            var banner = Settlements.FindBannerZdo(abode, 4f);
            // The worker's base must sit at a player settlement banner, and the player
            // must stand within that settlement's radius.
            if (!Settlements.IsBanner(banner) || NpcSettlements.IsNpcBanner(banner) ||
                UnityEngine.Vector3.Distance(Settlements.StandPoint(banner), abode) > 4f ||
                UnityEngine.Vector3.Distance(player.transform.position, Settlements.StandPoint(banner)) >
                    Settlements.RadiusOf(banner))
            {
                Reply(sender, "$vnpc_roster_call_outside");
                return;
            }
            var now = ZNet.instance.GetTime().Ticks;
            if (zdo.GetInt(VikingNpc.ModeKey, 0) != 3 ||
                zdo.GetBool(VikingNpc.DownedKey, false) || zdo.GetBool(VikingNpc.SleepingKey, false) ||
                zdo.GetBool(VikingNpc.GoingHomeKey, false) ||
                zdo.GetLong(VikingNpc.RestUntilKey, 0) > now ||
                zdo.GetLong(VikingNpc.JoinAfterRestKey, 0) != 0 ||
                (Plugin.MedicalSystem.Value &&
                 (zdo.GetBool(VikingNpc.BleedingKey, false) ||
                  zdo.GetLong(VikingNpc.SickUntilKey, 0) > now ||
                  zdo.GetLong(VikingNpc.FakeSickUntilKey, 0) > now ||
                  zdo.GetLong(VikingNpc.RecoveryUntilKey, 0) != 0)))
            {
                Reply(sender, "$vnpc_roster_call_unavailable");
                return;
            }
            // The worker must be loaded: here if this instance owns it, otherwise in
            // the active area of the owning peer.
            var owner = zdo.GetOwner();
            // This is null when the ZDO has no owner or this instance owns it itself.
            var peer2 = owner != 0 && owner != ZDOMan.GetSessionID() ? ZNet.instance.GetPeer(owner) : null;
            var loaded = owner == ZDOMan.GetSessionID()
                ? ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null
                : peer2 != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer2.GetRefPos());
            if (!loaded)
            {
                Reply(sender, "$vnpc_roster_call_unloaded");
                return;
            }
            // The call goes to the worker's owner and carries both the player id and the
            // requesting peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, id, "VNPC_CallWorker", playerId, sender);
        }
    }

    /// <summary>
    /// Rolling ZDO index, one pass per prefab, built in slices by
    /// GetAllZDOsWithPrefabIterative. Read `Of(prefab)` for the last complete set.
    /// A world change resets all passes.
    /// </summary>
    internal static class WorldScan
    {
        private static ZDOMan s_world;
        private static readonly System.Collections.Generic.Dictionary<string, Pass> s_passes
            = new System.Collections.Generic.Dictionary<string, Pass>();
        // Delay before a finished pass starts again.
        private const float PassSeconds = 4f;

        private sealed class Pass
        {
            public string Prefab;
            public int Hash;
            public int Index;
            public bool Running;
            public bool HasResult;
            public float NextAt;
            public System.Collections.Generic.List<ZDO> Ready = new System.Collections.Generic.List<ZDO>();
            public System.Collections.Generic.List<ZDO> Building = new System.Collections.Generic.List<ZDO>();
        }

        // Advances every pass by one slice; a finished pass swaps its buffers and is
        // scheduled to start again after PassSeconds.
        internal static void Update()
        {
            // ZDOs of an earlier world must not be returned, so a new ZDOMan discards every pass.
            if (!ReferenceEquals(ZDOMan.instance, s_world))
            {
                s_world = ZDOMan.instance;
                s_passes.Clear();
            }
            if (s_world == null) return;
            foreach (var pass in s_passes.Values) Step(pass);
        }

        private static void Step(Pass pass)
        {
            if (!pass.Running)
            {
                if (UnityEngine.Time.time < pass.NextAt) return;
                pass.Running = true;
                pass.Index = 0;
                pass.Building.Clear();
            }
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(pass.Prefab, pass.Building, ref pass.Index))
            {
                // Building and Ready are swapped, so Of keeps reading a complete set while the
                // next pass fills the other list. That other list is cleared when the next pass
                // starts.
                var finished = pass.Building;
                pass.Building = pass.Ready;
                pass.Ready = finished;
                pass.Running = false;
                pass.HasResult = true;
                pass.NextAt = UnityEngine.Time.time + PassSeconds;
            }
        }

        /// <summary>
        /// The prefab's ZDOs as of the last completed pass, plus those of loaded
        /// instances. Before the first pass completes this runs one full build at once.
        /// Returns a fresh list of valid ZDOs that still match the prefab, without
        /// duplicates.
        /// </summary>
        internal static System.Collections.Generic.List<ZDO> Of(string prefab)
        {
            var list = new System.Collections.Generic.List<ZDO>();
            if (ZDOMan.instance == null) return list;
            if (!ReferenceEquals(ZDOMan.instance, s_world))
            {
                s_world = ZDOMan.instance;
                s_passes.Clear();
            }
            Pass pass;
            if (!s_passes.TryGetValue(prefab, out pass))
            {
                // The stored hash is the one ZDO.GetPrefab returns, which lets results be checked
                // against the prefab cheaply.
                pass = new Pass { Prefab = prefab, Hash = StringExtensionMethods.GetStableHashCode(prefab) };
                s_passes[prefab] = pass;
            }
            if (!pass.HasResult)
            {
                int index = 0;
                // First use: build the whole set synchronously.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, pass.Ready, ref index)) { }
                pass.HasResult = true;
                pass.NextAt = UnityEngine.Time.time + PassSeconds;
            }
            // A loaded NPC usually also appears in Ready. The set keeps it to a single entry.
            var seen = new System.Collections.Generic.HashSet<ZDO>();
            foreach (var zdo in pass.Ready)
            {
                // Ready may hold ZDOs that were destroyed or changed prefab since the pass
                // finished, so each one is checked again before use.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != pass.Hash) continue;
                if (seen.Add(zdo)) list.Add(zdo);
            }
            foreach (var zdo in Loaded(prefab))
            {
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != pass.Hash) continue;
                if (seen.Add(zdo)) list.Add(zdo);
            }
            return list;
        }

        private static System.Collections.Generic.IEnumerable<ZDO> Loaded(string prefab)
        {
            if (prefab == "VNPC_Viking")
            {
                foreach (var v in VikingNpc.All)
                    if (v != null && v.NetView != null && v.NetView.IsValid())
                        yield return v.NetView.GetZDO();
            }
            else if (prefab == "vnpc_settlement_banner")
            {
                foreach (var zdo in SettlementBanner.LoadedZdos()) yield return zdo;
            }
        }
    }
}
