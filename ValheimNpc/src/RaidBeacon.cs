using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Marks the settlements within reach of the current random event: a map pin, a message and a
    /// signal fire beside each banner. Everything is cleared once the event is over.
    /// </summary>
    internal static class RaidBeacon
    {
        /// <summary>
        /// Pins are only added where there is a minimap, so a dedicated server keeps this list
        /// empty.
        /// </summary>
        private static readonly List<Minimap.PinData> s_pins = new List<Minimap.PinData>();

        // the fires are local objects on each peer, not networked
        private static readonly List<(GameObject fire, Vector3 of)> s_fires = new List<(GameObject, Vector3)>();

        private static readonly List<Vector3> s_raided = new List<Vector3>();
        /// <summary>
        /// Shout cells claimed during the current event. They are emptied together with everything
        /// else in Clear.
        /// </summary>
        private static readonly HashSet<Vector3Int> s_shouted = new HashSet<Vector3Int>();

        internal static void Tick()
        {
            // The event is checked at most every 2 seconds.
            if (Time.time < s_checkAt) return;
            if (ZNet.instance == null || RandEventSystem.instance == null) return;
            s_checkAt = Time.time + 2f;

            RandomEvent raid = RandEventSystem.instance.GetCurrentRandomEvent();
            if (raid == null)
            {
                Clear();
                return;
            }

            // The key combines the event name with its position rounded to whole metres. The same
            // event at the same place is marked only once, and a new name or place counts as a new
            // event.
            string key = $"{raid.m_name}@{Mathf.RoundToInt(raid.m_pos.x)},{Mathf.RoundToInt(raid.m_pos.z)}";
            if (key == s_eventKey)
            {
                // Same event: only settlements whose banner was not found before get another try
                // at a fire.
                LightFires();
                return;
            }

            // the settlement list is requested and refreshed every two minutes
            if (s_settlements == null || Time.time - s_listAt > 120f)
            {
                // Only one request is in flight at a time. Until the list arrives, nothing is
                // marked.
                if (!s_requesting)
                {
                    s_requesting = true;
                    Settlements.Request(list =>
                    {
                        s_settlements = list;
                        s_listAt = Time.time;
                        s_requesting = false;
                        // Resetting the timer lets the next Tick mark settlements as soon as the
                        // list arrives, without waiting 2 s.
                        s_checkAt = 0f; // re-check right away
                    });
                }
                return;
            }

            // Pins, fires and shouts left from the previous event are removed before the new one
            // is marked.
            Clear();
            s_eventKey = key;

            // A settlement counts when its centre lies within the event range plus the settlement
            // radius.
            IEnumerable<Settlements.Info> hit = s_settlements.Where(info =>
                Utils.DistanceXZ(info.Position, raid.m_pos) < raid.m_eventRange + Settlements.Radius);

            foreach (Settlements.Info settlement in hit)
            {
                string name = Localization.instance.Localize(settlement.Name);
                s_raided.Add(settlement.Position);

                if (!ZNet.instance.IsDedicated() && Minimap.instance != null)
                {
                    s_pins.Add(Minimap.instance.AddPin(settlement.Position, Minimap.PinType.Icon0,
                        Localization.instance.Localize("$vnpc_raid_pin") + " " + name, false, false));
                }

                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$vnpc_raid_signal") + " «" + name + "»");
            }

            LightFires();
        }

        /// <summary>
        /// Returns true the first time the 4 m cell of this stand point is claimed during the
        /// current event.
        /// </summary>
        internal static bool TakeShout(Vector3 standPoint)
        {
            // Stand points are grouped into 4 m cells, e.g. x = 9 and x = 9.9 both fall in cell 2.
            // Nearby points can therefore share a single shout.
            var cell = new Vector3Int(Mathf.RoundToInt(standPoint.x / 4f), 0, Mathf.RoundToInt(standPoint.z / 4f));
            return s_shouted.Add(cell);
        }

        /// <summary>
        /// Lights a signal fire beside the banner of every raided settlement that has none yet.
        /// Nothing is lit on a dedicated server.
        /// </summary>
        private static void LightFires()
        {
            if (ZNet.instance.IsDedicated()) return;
            foreach (Vector3 point in s_raided)
            {
                // One fire per raided point, matched within 1 m. An entry whose fire was destroyed
                // no longer counts, so a new fire is lit.
                if (s_fires.Any(entry => entry.fire != null && Vector3.Distance(entry.of, point) < 1f)) continue;
                // The banner must be found within 6 m of the settlement's position. Otherwise no
                // fire is lit yet, and a later Tick tries again.
                SettlementBanner banner = SettlementBanner.FindNear(point, 6f);
                if (banner == null) continue;

                // offset to the banner's side so the fire doesn't sit on the flag
                GameObject fire = MakeFire(banner.transform.position + banner.transform.right * 1.6f);
                if (fire == null) continue;
                s_fires.Add((fire, point));
            }
        }

        /// <summary>
        /// Copies the burning part of the vanilla fire_pit without its network views; falls back
        /// to a plain orange light if that is not possible.
        /// </summary>
        private static GameObject MakeFire(Vector3 at)
        {
            // The fire is set 0.1 m above solid ground when the zone system is available.
            // Otherwise the given height is kept.
            at.y = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetSolidHeight(at) + 0.1f : at.y;

            GameObject fire_pit = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
            GameObject burning = fire_pit != null ? fire_pit.GetComponent<Fireplace>()?.m_enabledObject : null;

            GameObject fire = null;
            try
            {
                if (burning != null)
                {
                    fire = UnityEngine.Object.Instantiate(burning, at, Quaternion.identity);
                    // The network views are removed so the copy stays a local object.
                    foreach (ZNetView view in fire.GetComponentsInChildren<ZNetView>(true))
                        UnityEngine.Object.Destroy(view);
                    fire.SetActive(true);
                    fire.name = "vnpc_signal_fire";
                    return fire;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Сигнальный огонь: пламя костра не скопировалось, будет свет. " + ex.Message);
                // A partial copy is destroyed before falling back to the light.
                if (fire != null) UnityEngine.Object.Destroy(fire);
            }

            fire = new GameObject("vnpc_signal_fire");
            // The fallback light hangs 1 m above the ground point.
            fire.transform.position = at + Vector3.up;
            var light = fire.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = 12f;
            light.intensity = 2.5f;
            return fire;
        }

        private static void Clear()
        {
            // Dropping the key makes the next Tick treat a still-running event as new and mark it
            // again.
            s_eventKey = null;
            s_raided.Clear();
            s_shouted.Clear();
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in s_pins) Minimap.instance.RemovePin(pin);
            s_pins.Clear();
            foreach ((GameObject fire, Vector3 _) in s_fires)
                if (fire != null) UnityEngine.Object.Destroy(fire);
            s_fires.Clear();
        }

        private static float s_checkAt;
        private static string s_eventKey;
        private static List<Settlements.Info> s_settlements;
        /// <summary>
        /// Starting far in the past makes the list count as stale on the first check.
        /// </summary>
        private static float s_listAt = -1000f;
        private static bool s_requesting;
    }

    /// <summary>
    /// Drives the raid beacon and the escort pins from RandEventSystem's FixedUpdate.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
    internal static class RaidBeaconPatch
    {
        private static void Postfix()
        {
            RaidBeacon.Tick();
            EscortPins.Tick();
        }
    }
}
