/*
 * Provides the settlement banner component and three Harmony patches. Each banner adds itself to a
 * static list on Awake and removes itself on destroy, and the static lookups search that list.
 * Most RPC handlers write a setting into the banner's ZDO, and they do so only on the peer that
 * owns it. Update runs the away, NPC-settlement and newcomer ticks on timers, and it keeps a
 * LineRenderer circle plus one line per zone redrawn over the terrain while shown. The patches add
 * the mod's pieces to the hammer, refresh the local player's known recipes on spawn, and register
 * global RPCs when the game starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// «Знамя поселения»: отмечает поселение, показывает его радиус и зоны линией по земле,
    /// даёт переименовать поселение и открыть управление им.
    /// Управлять может только тот, у кого есть доступ к этому месту (у NPC-поселения — никто).
    /// </summary>
    public class SettlementBanner : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Used for two things: how long the radius line stays visible after Use, and how often
        /// Update ticks newcomers for player banners.
        /// </summary>
        private const float RingSeconds = 60f;
        private ZNetView m_nview;
        private GameObject m_ring;
        private CircleProjector m_projector;
        /// <summary>
        /// Time.time after which Update hides the line. Placeholder banners set it to
        /// float.MaxValue, so their line never expires.
        /// </summary>
        private float m_ringUntil;
        /// <summary>
        /// Next Time.time at which Update runs the settlement ticks. It starts at 0, so the first
        /// Update after load ticks at once.
        /// </summary>
        private float m_newcomerAt;
        private bool m_awaySettled;
        private LineRenderer m_line;
        private bool m_lineShown;
        private float m_lineDrawAt;
        /// <summary>
        /// -1 means not yet armed. The first Update sets it 15 s ahead, and after that
        /// AwayAccounting.Tick updates it through ref.
        /// </summary>
        private float m_awayAt = -1f;
        /// <summary>
        /// A pool of zone outlines. It grows to the largest zone count seen and never shrinks;
        /// spare entries are emptied and disabled instead.
        /// </summary>
        private readonly List<LineRenderer> m_zoneLines = new List<LineRenderer>();
        /// <summary>
        /// Points on the radius circle: 360/96 = 3.75 degrees between neighbours.
        /// </summary>
        private const int LinePoints = 96;

        /// <summary>
        /// Shared by every banner instance. Entries can be destroyed objects or have invalid views,
        /// so each lookup below filters them out.
        /// </summary>
        private static readonly List<SettlementBanner> s_loaded = new List<SettlementBanner>();

        /// <summary>ZDO всех загруженных знамён.</summary>
        internal static IEnumerable<ZDO> LoadedZdos()
        {
            // Lazy: banners whose view is missing or invalid are skipped while enumerating.
            foreach (SettlementBanner b in s_loaded)
                if (b != null && b.m_nview != null && b.m_nview.IsValid()) yield return b.m_nview.GetZDO();
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            s_loaded.Add(this);
            Transform ringTf = transform.Find("vnpc_radius");
            m_ring = ringTf != null ? ringTf.gameObject : null;
            m_projector = ringTf != null ? ringTf.GetComponent<CircleProjector>() : null;
            // With no ZNetView or no ZDO, the banner shows its line indefinitely, registers no
            // RPCs, and DrawLine redraws it every 0.2 s instead of every 2 s.
            bool placeholder = m_nview == null || m_nview.GetZDO() == null;
            SetRing(placeholder, placeholder ? float.MaxValue : 0f);
            if (placeholder) return;
            // The RPC names here must match the strings callers use with InvokeRPC. Placeholder
            // banners never reach this point.
            m_nview.Register<int>("VNPC_KeepLoaded", RPC_KeepLoaded);
            m_nview.Register<int>("VNPC_KeepNear", RPC_KeepNear);
            m_nview.Register<string>("VNPC_FarmSkip", RPC_FarmSkip);
            m_nview.Register<string>("VNPC_HuntSkip", RPC_HuntSkip);
            m_nview.Register<string>("VNPC_TreeSkip", RPC_TreeSkip);
            m_nview.Register<string>("VNPC_Zones", RPC_Zones);
            m_nview.Register<int>("VNPC_OwnRadius", RPC_OwnRadius);
            m_nview.Register<string>("VNPC_CookRecipes", RPC_CookRecipes);
            m_nview.Register<int>("VNPC_Priority", RPC_Priority);
            m_nview.Register<int>("VNPC_RainPolicy", RPC_RainPolicy);
            m_nview.Register<int>("VNPC_RaidPolicy", RPC_RaidPolicy);
            m_nview.Register<string, int>("VNPC_ResourceLimit", RPC_ResourceLimit);
            m_nview.Register<bool>("VNPC_ProtectTrees", RPC_ProtectTrees);
            m_nview.Register<string, int>("VNPC_TakeGoods", RPC_TakeGoods);
            m_nview.Register<long, string, bool, int>("VNPC_FreeholderHit", RPC_FreeholderHit);
            m_nview.Register<long, int>("VNPC_FreeholderPeace", RPC_FreeholderPeace);
            m_nview.Register<long, string>("VNPC_FeudNotice", RPC_FeudNotice);
        }

        /// <summary>
        /// Unlike most handlers, this one has no owner check. It forwards the report with the cost
        /// clamped to 0..500, so 900 becomes 500 and -5 becomes 0.
        /// </summary>
        private void RPC_FreeholderHit(long sender, long playerId, string playerName, bool incidental, int seriousCost)
        {
            SettlementPeace.ReportHit(this, playerId, playerName, incidental, Mathf.Clamp(seriousCost, 0, 500));
        }

        private void RPC_FreeholderPeace(long sender, long playerId, int offered)
        {
            // Only the owner decides on forgiveness. All three conditions must hold: the player is
            // loaded and within 100 m of the banner, the banner's HostileToKey holds that player's
            // ID, and the offer covers SettlementPeace.Cost.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            ZDO zdo = m_nview.GetZDO();
            Player player = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == playerId);
            if (player != null && Vector3.Distance(player.transform.position, transform.position) <= 100f &&
                zdo.GetLong(VikingNpc.HostileToKey, 0L) == playerId && offered >= SettlementPeace.Cost(zdo))
                SettlementPeace.Forgive(this, playerId);
        }

        private void RPC_FeudNotice(long sender, long playerId, string token)
        {
            // Delivered to every peer. Only the client whose local player has the given ID shows
            // the centre message.
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == playerId)
                local.Message(MessageHud.MessageType.Center, token, 0, null);
        }

        private void RPC_TakeGoods(long sender, string prefab, int count)
        {
            if (m_nview.IsOwner()) NpcUpkeep.TakeGoods(m_nview.GetZDO(), prefab, count);
        }

        private void RPC_Priority(long sender, int job)
        {
            // Negative job values are stored as 0. There is no upper bound.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.PriorityKey, Mathf.Max(0, job));
        }

        private void RPC_RaidPolicy(long sender, int policy)
        {
            // Clamped to 0..1. The rain policy below is clamped to 0..2, so 5 is stored as 2.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.RaidPolicyKey, Mathf.Clamp(policy, 0, 1));
        }

        private void RPC_RainPolicy(long sender, int policy)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.RainPolicyKey, Mathf.Clamp(policy, 0, 2));
        }

        private void RPC_ProtectTrees(long sender, bool protect)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.ProtectTreesKey, protect);
        }

        private void RPC_ResourceLimit(long sender, string prefab, int limit)
        {
            if (!m_nview.IsOwner() || string.IsNullOrEmpty(prefab)) return;
            // The limit is clamped to 0..50000. If the prefab maps to a legacy token, the value
            // under that token's key is reset to 0.
            m_nview.GetZDO().Set(SettlementResourceLimits.Key(prefab), Mathf.Clamp(limit, 0, 50000));
            string legacyToken = SettlementResourceLimits.LegacyToken(prefab);
            if (legacyToken != null)
                m_nview.GetZDO().Set(SettlementResourceLimits.Key(legacyToken), 0);
        }

        /// <summary>
        /// Gives other classes the banner's network view, for example to send the RPCs registered
        /// in Awake.
        /// </summary>
        internal ZNetView NetView => m_nview;

        private void RPC_KeepLoaded(long sender, int radius)
        {
            if (!m_nview.IsOwner()) return;
            ZDO zdo = m_nview.GetZDO();
            // The start timestamp is set only when keep-loaded turns on. For example, 0 to 64
            // stamps the current network time, 64 to 96 keeps the old stamp, and any value of 0 or
            // less stores radius 0 and clears the stamp.
            int was = zdo.GetInt(KeepLoaded.RadiusKey);
            zdo.Set(KeepLoaded.RadiusKey, Mathf.Max(0, radius));
            if (radius <= 0) zdo.Set(KeepLoaded.SinceKey, 0L);
            else if (was <= 0) zdo.Set(KeepLoaded.SinceKey, ZNet.instance.GetTime().Ticks);
        }

        private void RPC_FarmSkip(long sender, string skip)
        {
            // A null list is stored as an empty string. The cook, zone, tree and hunt handlers
            // below do the same.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.FarmSkipKey, skip ?? "");
        }

        private void RPC_CookRecipes(long sender, string chosen)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.CookRecipesKey, chosen ?? "");
        }

        private void RPC_OwnRadius(long sender, int radius)
        {
            // Clamped to 0..500 metres and stored as a float.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(Settlements.OwnRadiusKey, (float)Mathf.Clamp(radius, 0, 500));
        }

        private void RPC_Zones(long sender, string zones)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(SettlementZones.ZonesKey, zones ?? "");
        }

        private void RPC_TreeSkip(long sender, string skip)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.TreeSkipKey, skip ?? "");
        }

        private void RPC_HuntSkip(long sender, string skip)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(VikingNpc.HuntSkipKey, skip ?? "");
        }

        private void RPC_KeepNear(long sender, int near)
        {
            // Clamped to 0..5000.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(KeepLoaded.NearKey, Mathf.Clamp(near, 0, 5000));
        }

        private void Update()
        {
            if (m_awayAt < 0f) m_awayAt = Time.time + 15f;
            AwayAccounting.Tick(this, ref m_awayAt, ref m_awaySettled);
            // An expired line is hidden. Otherwise a shown line is redrawn whenever the DrawLine
            // throttle allows.
            if (m_lineShown && Time.time > m_ringUntil) SetRing(false, 0f);
            else if (m_lineShown && Time.time >= m_lineDrawAt) DrawLine();
            // The ticks below are throttled by m_newcomerAt, and banners without a ZDO never reach
            // them.
            if (Time.time < m_newcomerAt || m_nview == null || m_nview.GetZDO() == null) return;
            // NPC banners run their peace and settlement ticks every 20 s. Player banners run the
            // newcomer tick every RingSeconds (60 s).
            if (NpcSettlements.IsNpcBanner(m_nview.GetZDO()))
            {
                m_newcomerAt = Time.time + 20f;
                SettlementPeace.Tick(this);
                NpcSettlements.Tick(m_nview);
                return;
            }
            m_newcomerAt = Time.time + RingSeconds;
            SettlementNewcomers.Tick(m_nview);
        }

        /// <summary>
        /// Follows the line's state. The projector ring child is never shown.
        /// </summary>
        private bool RingShown => m_lineShown;

        private void SetRing(bool show, float until)
        {
            // The projector child is turned off on every call, whether showing or hiding.
            if (m_ring != null) m_ring.SetActive(false); // кольцо-проектор не показываем — его заменила линия
            m_ringUntil = until;
            m_lineShown = show;
            if (show)
            {
                // The line is created lazily before the first draw. DrawLine does nothing while
                // m_line is null.
                EnsureLine();
                DrawLine();
            }
            // Zone lines are enabled only if they have points, so empty pooled entries stay
            // hidden.
            if (m_line != null) m_line.enabled = show;
            foreach (LineRenderer zl in m_zoneLines)
                if (zl != null) zl.enabled = show && zl.positionCount > 0;
        }

        private void DrawZoneLines()
        {
            // With no valid view the zone list is empty, and the loop below clears every pooled
            // line.
            ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
            var zones = zdo != null ? SettlementZones.Of(zdo) : new List<SettlementZones.Zone>();
            // New pooled lines copy the radius line's material. DrawZoneLines is called only from
            // DrawLine after m_line exists, so that material is available.
            while (m_zoneLines.Count < zones.Count)
            {
                var go = new GameObject("vnpc_zone_line");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.loop = true;
                lr.widthMultiplier = 0.14f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                if (m_line != null) lr.material = m_line.material;
                m_zoneLines.Add(lr);
            }
            for (int z = 0; z < m_zoneLines.Count; z++)
            {
                LineRenderer lr = m_zoneLines[z];
                if (z >= zones.Count) { lr.positionCount = 0; lr.enabled = false; continue; }
                SettlementZones.Zone zone = zones[z];
                // NoBuild zones are drawn red, and every other zone type green.
                Color col = zone.Type == SettlementZones.ZoneType.NoBuild
                    ? new Color(1f, 0.35f, 0.30f, 0.9f)
                    : new Color(0.55f, 1f, 0.45f, 0.9f);
                lr.startColor = lr.endColor = col;
                var pts = new List<Vector3>();
                for (int i = 0; i < zone.Points.Count; i++)
                {
                    Vector2 a = zone.Points[i], b = zone.Points[(i + 1) % zone.Points.Count];
                    // Each edge gets about one sample per metre, between 1 and 60. A 12.3 m edge
                    // gets 13 steps; a 100 m edge gets 60, spaced about 1.67 m apart.
                    int steps = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude), 1, 60);
                    for (int s = 0; s < steps; s++)
                    {
                        // s runs from 0 to steps-1, so each edge's end point is left out. The next
                        // edge starts there, and loop=true closes the last edge back to the first
                        // point.
                        Vector2 p = Vector2.Lerp(a, b, s / (float)steps);
                        // 0.3 выше земли, чтобы линия не уходила под рельеф.
                        Vector3 at = new Vector3(p.x, 0f, p.y);
                        at.y = (ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(at) : transform.position.y) + 0.3f;
                        pts.Add(at);
                    }
                }
                lr.positionCount = pts.Count;
                lr.SetPositions(pts.ToArray());
                // A redraw keeps the line's visibility matching the radius line, even for lines
                // just created.
                lr.enabled = m_lineShown;
            }
        }

        private float RingRadius()
        {
            ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
            // Player banners use Settlements.RadiusOf. NPC banners read NpcRadiusKey, falling back
            // to Settlements.Radius.
            if (!NpcSettlements.IsNpcBanner(zdo)) return Settlements.RadiusOf(zdo);
            return zdo.GetFloat(NpcSettlements.NpcRadiusKey, Settlements.Radius);
        }

        private void EnsureLine()
        {
            // Created once per banner and reused for every later draw.
            if (m_line != null) return;
            var go = new GameObject("vnpc_radius_line");
            go.transform.SetParent(transform, false);
            m_line = go.AddComponent<LineRenderer>();
            m_line.useWorldSpace = true;
            m_line.loop = true;
            m_line.positionCount = LinePoints;
            m_line.widthMultiplier = 0.18f;
            m_line.numCornerVertices = 2;
            m_line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_line.receiveShadows = false;
            // If the shader is not found, the LineRenderer keeps its default material.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null) m_line.material = new Material(sh);
            m_line.startColor = m_line.endColor = new Color(1f, 0.72f, 0.28f, 0.9f);
        }

        private void DrawLine()
        {
            if (m_line == null) return;
            // The next redraw is scheduled 2 s ahead (0.2 s without a ZDO), so radius or zone
            // changes show while the line is visible.
            m_lineDrawAt = Time.time + (m_nview == null || m_nview.GetZDO() == null ? 0.2f : 2f);
            DrawZoneLines();
            Vector3 center = transform.position;
            float radius = RingRadius();
            for (int i = 0; i < LinePoints; i++)
            {
                // The angle step is 2π/96. Sin drives x and cos drives z, so point 0 lies on +z.
                // With radius 40, i=24 gives ang=π/2 and an offset of (40, 0, 0).
                float ang = i * (Mathf.PI * 2f / LinePoints);
                Vector3 p = center + new Vector3(Mathf.Sin(ang) * radius, 0f, Mathf.Cos(ang) * radius);
                // Sits 0.35 above the ground, slightly higher than the zone outlines at 0.3.
                p.y = (ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : center.y) + 0.35f;
                m_line.SetPosition(i, p);
            }
        }

        private void OnDestroy()
        {
            // Keeps the static list from holding on to destroyed banners.
            s_loaded.Remove(this);
        }

        /// <summary>Ближайшее знамя игроков (не NPC-поселения) в радиусе от точки.</summary>
        public static SettlementBanner FindOwnNear(Vector3 point, float radius)
        {
            // NPC banners are excluded. Among banners within radius, the nearest is returned, or
            // null if there is none.
            return s_loaded
                .Where(banner => banner != null && banner.m_nview != null && banner.m_nview.IsValid() &&
                                 !NpcSettlements.IsNpcBanner(banner.m_nview.GetZDO()) &&
                                 Vector3.Distance(banner.transform.position, point) <= radius)
                .OrderBy(banner => Vector3.Distance(banner.transform.position, point))
                .FirstOrDefault();
        }

        /// <summary>Загруженное знамя NPC-поселения по его ID.</summary>
        internal static SettlementBanner FindNpcSettlement(long uid)
        {
            // Returns the first match in load order, or null.
            return s_loaded.FirstOrDefault(banner => banner != null && banner.m_nview != null && banner.m_nview.IsValid() &&
                                                     banner.m_nview.GetZDO().GetLong(NpcSettlements.NpcUidKey) == uid);
        }

        /// <summary>Все знамёна (игроков и NPC) в радиусе от точки.</summary>
        internal static List<SettlementBanner> AllNear(Vector3 point, float radius)
        {
            // Includes both kinds and keeps load order, without sorting by distance.
            return s_loaded.Where(banner => banner != null && banner.m_nview != null && banner.m_nview.IsValid() &&
                                            Vector3.Distance(banner.transform.position, point) <= radius).ToList();
        }

        /// <summary>
        /// Like FindOwnNear, but NPC banners are included as well.
        /// </summary>
        public static SettlementBanner FindNear(Vector3 point, float radius)
        {
            return s_loaded
                .Where(banner => banner != null && banner.m_nview != null && banner.m_nview.IsValid() &&
                                 Vector3.Distance(banner.transform.position, point) <= radius)
                .OrderBy(banner => Vector3.Distance(banner.transform.position, point))
                .FirstOrDefault();
        }

        public string GetHoverName()
        {
            // Without a valid view, the generic banner token is shown instead of a name.
            if (m_nview == null || !m_nview.IsValid()) return "$vnpc_banner";
            return Settlements.NameOf(m_nview.GetZDO());
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (m_nview == null || !m_nview.IsValid()) return "";
            ZDO zdo = m_nview.GetZDO();
            if (NpcSettlements.IsNpcBanner(zdo))
                return Localization.instance.Localize(NpcHoverText(zdo));
            // A worker belongs to this banner when its settlement ID equals the banner ZDO's uid.
            int workers = VikingNpc.All.Count(npc => npc.GetSettlementId() == zdo.m_uid);
            int beds = Settlements.CountFreeBeds(Settlements.StandPoint(zdo));
            int radiusInt = Mathf.RoundToInt(Settlements.RadiusOf(zdo));
            // The text is built with $ tokens and localized once at the end.
            string text = $"<color=#ffd070>{Settlements.NameOf(zdo)}</color>\n$vnpc_banner_workers: {workers} · $vnpc_banner_free_beds: {beds}" +
                          $"\n[<color=yellow><b>$KEY_Use</b></color>] {(RingShown ? "$vnpc_banner_hide_radius" : "$vnpc_banner_show_radius")} ({radiusInt} $vnpc_meters)";
            SettlementLevel.Info lvl = SettlementLevel.Get(Settlements.StandPoint(zdo), false);
            text += $"\n$vnpc_slevel: {lvl.Level} — {SettlementLevel.LevelToken(lvl.Level)}";
            int keep = zdo.GetInt(KeepLoaded.RadiusKey);
            // The keep-loaded line appears only while the radius is above 0. The "near" suffix is
            // added only when it is also above 0.
            if (keep > 0)
            {
                int near = zdo.GetInt(KeepLoaded.NearKey);
                text += $"\n<color=#ffb060>$vnpc_keep_hover {keep} $vnpc_m" + (near > 0 ? $" ($vnpc_keep_near_within {near} $vnpc_m)" : "") + "</color>";
            }
            // The manage hint is shown only to players with access to this spot.
            if (PrivateArea.CheckAccess(transform.position, 0f, false))
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $vnpc_banner_manage";
            return Localization.instance.Localize(text);
        }

        private string NpcHoverText(ZDO zdo)
        {
            VikingFaction faction = NpcSettlements.FactionOf(zdo);
            long uid = zdo.GetLong(NpcSettlements.NpcUidKey);
            // NPC residents are matched by owner ID against the settlement's NpcUidKey, skipping
            // NPCs whose view is invalid.
            int members = VikingNpc.All.Count(npc => npc != null && npc.NetView.IsValid() && npc.GetOwnerId() == uid);
            // Outlaws get a red name and hint, and every other faction green.
            string color = faction == VikingFaction.Outlaws ? "#ff6050" : "#a8e090";
            int size = zdo.GetInt(NpcSettlements.NpcSizeKey, 1);
            return $"<color={color}>{Settlements.NameOf(zdo)}</color>\n" +
                   $"{VikingNpc.FactionToken(faction)} · {NpcSettlements.SizeToken(faction, size)} · $vnpc_npc_residents: {members}" +
                   $"\n{(faction == VikingFaction.Outlaws ? "$vnpc_factionhint_outlaws" : "$vnpc_factionhint_freeholders")}" +
                   $"\n[<color=yellow><b>$KEY_Use</b></color>] {(RingShown ? "$vnpc_banner_hide_radius" : "$vnpc_banner_show_radius")}";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use and invalid views return false, so the interaction is not consumed.
            if (hold || m_nview == null || !m_nview.IsValid()) return false;
            if (!alt)
            {
                // Use toggles the line. When it is being shown, it hides itself RingSeconds later.
                SetRing(!RingShown, Time.time + RingSeconds);
                return true;
            }
            // The manage action on an NPC banner only shows a notice.
            if (NpcSettlements.IsNpcBanner(m_nview.GetZDO()))
            {
                NpcSettlements.Notice("$vnpc_npc_banner_foreign");
                return true;
            }
            // Without access, the action is consumed and no dialog opens.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
            SettlementKeepDialog.Open(this, user as Player);
            return true;
        }

        internal void RequestRename()
        {
            // Input is limited to 30 characters. TextInput then reads the current name through
            // GetText and returns the result through SetText.
            TextInput.instance.RequestText(this, "$vnpc_banner_rename", 30);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items cannot be used on the banner.
            return false;
        }

        public string GetText()
        {
            if (m_nview == null || !m_nview.IsValid()) return "";
            return m_nview.GetZDO().GetString(Settlements.NameKey);
        }

        public void SetText(string text)
        {
            // Access is checked again at write time. Ownership is claimed before the name is
            // written to the ZDO, and surrounding whitespace is trimmed.
            if (m_nview == null || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, true)) return;
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(Settlements.NameKey, text.Trim());
        }
    }

    /// <summary>Добавляет постройки мода в молот.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class SettlementHammerPatch
    {
        /// <summary>
        /// 800 equals Harmony's Priority.First, so this postfix runs before lower-priority
        /// postfixes on ObjectDB.Awake.
        /// </summary>
        [HarmonyPriority(800)]
        static void Postfix(ObjectDB __instance)
        {
            Settlements.AddToHammer(__instance);
            SettlementRooms.AddToHammer(__instance);
            ChestTags.AddToHammer(__instance);
            ChestSigns.AddToHammer(__instance);
            FieldMarkers.AddToHammer(__instance);
            GuardPosts.AddToHammer(__instance);
            DiningTables.AddToHammer(__instance);
            Blueprints.AddToHammer(__instance);
            ArchitectStones.AddToHammer(__instance);
            QuestBoards.AddToHammer(__instance);
            // Runs after every AddToHammer call above.
            PieceIcons.Apply();
        }
    }

    /// <summary>При появлении локального игрока обновляет список известных рецептов, чтобы «Знамя»
    /// сразу оказалось в молоте. Приватный метод вызывается через делегат AccessTools.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class SettlementKnownPiecePatch
    {
        /// <summary>
        /// The private method is resolved once, when the class is initialized, and then reused on
        /// every spawn.
        /// </summary>
        static readonly System.Action<Player> s_updateKnown =
            AccessTools.MethodDelegate<System.Action<Player>>(AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));

        static void Postfix(Player __instance)
        {
            // Other players' spawns are ignored. Only the local player's recipe list is refreshed.
            if (__instance != Player.m_localPlayer) return;
            s_updateKnown(__instance);
            // Logs whether the banner recipe is already known after the refresh.
            Plugin.Log.LogInfo("«Знамя поселения» в молоте: " + (__instance.IsRecipeKnown("$vnpc_banner") ? "есть" : "ещё не открыто (нужен знакомый верстак и дерево)"));
        }
    }

    /// <summary>
    /// Registers the mod's global RPCs on each Game.Start.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    static class SettlementRpcPatch
    {
        static void Postfix()
        {
            Settlements.RegisterRpcs();
            RestSummons.RegisterRpcs();
            Roster.RegisterRpcs();
            WorkerCall.RegisterRpcs();
            SquadSummon.RegisterRpcs();
            PlayerDowned.RegisterRpcs();
            VikingNpc.RegisterGraveRpcs();
            Quests.RegisterRpcs();
            TraderDebts.RegisterRpcs();
            RemoteDismiss.RegisterRpcs();
            KeepLoaded.RegisterRpcs();
            AllHome.RegisterRpcs();
            VikingNpc.RegisterRumorRpcs();
            HouseTemplates.RegisterRpcs();
            QuestBoards.RegisterRpcs();
        }
    }
}
