/*
 * Adds a "settlement banner" build piece and lets clients ask the server for a list of
 * settlements. RegisterPiece clones a vanilla banner-like prefab and removes its hover, interact
 * and text-input behaviours. It then adds a hidden radius ring and a SettlementBanner component
 * and puts the piece on the hammer. Each banner lives in a ZDO, which holds an optional custom
 * name and an optional own radius under hashed keys. The list is fetched by a routed RPC round
 * trip: Request stores a callback under a new id, the server writes out the banner ZDOs, and
 * RPC_List matches the id and hands back entries sorted by distance to the local player.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    internal static class Settlements
    {
        public const string PrefabName = "vnpc_settlement_banner";
        public const string RingName = "vnpc_radius";
        private const int MaxListed = 10;

        /// <summary>
        /// Tried in this order; the first one that exists becomes the clone base.
        /// </summary>
        private static readonly string[] BasePrefabs = { "piece_banner01", "piece_banner02", "piece_maypole", "sign" };
        internal static readonly int NameKey = "vnpc_settlement_name".GetStableHashCode();
        internal static readonly int OwnRadiusKey = "vnpc_radius_own".GetStableHashCode();

        public static float Radius => Plugin.SettlementRadius.Value;
        /// <summary>
        /// Never below the general radius, so with Radius 30 and a max setting of 20 this gives 30.
        /// </summary>
        public static float MaxRadius => Mathf.Max(Radius, Plugin.SettlementRadiusMax.Value);
        public static float SearchRadius => MaxRadius;

        // Радиус конкретного знамени: свой или общий
        internal static float RadiusAt(Vector3 bannerPosition)
        {
            // Only a banner within 2 units counts; if none is found or its net view is invalid,
            // RadiusOf gets null and returns the general radius.
            var banner = SettlementBanner.FindNear(bannerPosition, 2f);
            return RadiusOf(banner != null && banner.NetView != null && banner.NetView.IsValid() ? banner.NetView.GetZDO() : null);
        }

        internal static float RadiusOf(ZDO banner)
        {
            var own = banner != null ? banner.GetFloat(OwnRadiusKey, 0f) : 0f;
            // Zero or less means no own radius is set. With MaxRadius 40, an own radius of 5
            // clamps to 10 and 60 clamps to 40.
            return own > 0f ? Mathf.Clamp(own, 10f, MaxRadius) : Radius;
        }

        private static int s_bedMask;
        internal static GameObject BannerPrefab => s_prefab;
        private static int s_nextRequest;
        /// <summary>
        /// Callbacks waiting for the server's answer, keyed by request id; an entry is removed only
        /// when its answer arrives.
        /// </summary>
        private static readonly Dictionary<int, (System.Action<List<Info>> Callback, int Limit)> s_pending = new Dictionary<int, (System.Action<List<Info>> Callback, int Limit)>();
        private static GameObject s_prefab;

        public static void RegisterPiece()
        {
            // Unsubscribes itself so the piece is built only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;

            string baseName = System.Linq.Enumerable.FirstOrDefault(BasePrefabs, name => PrefabManager.Instance.GetPrefab(name) != null);
            var woodPrefab = PrefabManager.Instance.GetPrefab("Wood");
            var workbench = PrefabManager.Instance.GetPrefab("piece_workbench");

            if (baseName == null || woodPrefab == null)
            {
                Plugin.Log.LogError("Не нашёл ванильное знамя или дерево для «Знамени поселения» — поселения недоступны");
                return;
            }

            var cloned = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);

            // The true argument includes inactive children.
            foreach (var mb in cloned.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb is Hoverable || mb is Interactable || mb is TextReceiver)
                    Object.DestroyImmediate(mb);
            }

            AddRadiusRing(cloned);
            cloned.AddComponent<SettlementBanner>();

            var piece = cloned.GetComponent<Piece>();
            piece.m_name = "$vnpc_banner";
            piece.m_description = "$vnpc_banner_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            // If there is no workbench prefab, the piece needs no crafting station.
            piece.m_craftingStation = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = woodPrefab.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true }
            };

            PrefabManager.Instance.AddPrefab(cloned);
            s_prefab = cloned;
            // AddToHammer returns early if ObjectDB.instance is null at this point.
            AddToHammer(ObjectDB.instance);

            Plugin.Log.LogInfo("«Знамя поселения» сделано на основе " + baseName);
        }

        private static void AddRadiusRing(GameObject prefab)
        {
            var guardStone = PrefabManager.Instance.GetPrefab("guard_stone");
            // Prefers the guard stone's area marker and falls back to the first CircleProjector
            // under the workbench, inactive ones included.
            var projector = guardStone?.GetComponent<PrivateArea>()?.m_areaMarker
                ?? PrefabManager.Instance.GetPrefab("piece_workbench")?.GetComponentInChildren<CircleProjector>(true);
            if (projector == null)
            {
                Plugin.Log.LogWarning("Не нашёл круг охранного камня: радиус знамени показать не получится");
                return;
            }

            // The copy is parented without keeping its world pose, then reset to the banner's
            // origin.
            var ring = Object.Instantiate(projector.gameObject, prefab.transform, false);
            ring.name = RingName;
            ring.transform.localPosition = Vector3.zero;
            ring.transform.localRotation = Quaternion.identity;
            ring.transform.localScale = Vector3.one;

            var circle = ring.GetComponent<CircleProjector>();
            // Drawn at the general radius as it is when the piece is registered, and kept inactive
            // so the ring stays hidden until enabled.
            circle.m_radius = Radius;
            circle.m_nrOfSegments = 80;
            ring.SetActive(false);
        }

        public static int CountFreeBeds(Vector3 center)
        {
            // The mask is built lazily; 0 means it has not been computed yet.
            if (s_bedMask == 0) s_bedMask = LayerMask.GetMask("piece", "piece_nonsolid");

            int free = 0;
            foreach (var bed in AreaScan.Components<Bed>(center, Radius, s_bedMask, QueryTriggerInteraction.UseGlobal))
            {
                var netView = bed.GetComponent<ZNetView>();
                // Beds without a valid net view or a spawn point are not counted.
                if (netView == null || !netView.IsValid() || bed.m_spawnPoint == null) continue;
                var zdo = netView.GetZDO();
                // A bed with an owner or with an NPC claimant is taken; only beds with neither
                // count as free.
                if (zdo.GetLong(ZDOVars.s_owner, 0L) != 0L) continue;
                if (VikingNpc.GetBedClaimant(zdo) != null) continue;
                free++;
            }
            return free;
        }

        public static void AddToHammer(ObjectDB db)
        {
            // Does nothing unless the prefab was registered, a database is given and the
            // settlement module is on.
            if (s_prefab == null || db == null || !VikingModules.Settlement) return;

            var hammer = db.GetItemPrefab("Hammer");
            var itemDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            var table = itemDrop != null ? itemDrop.m_itemData.m_shared.m_buildPieces : null;
            // The Contains check keeps repeated calls from adding the piece twice.
            if (table != null && !table.m_pieces.Contains(s_prefab))
            {
                table.m_pieces.Add(s_prefab);
                Plugin.Log.LogInfo("«Знамя поселения» добавлено в молот (вкладка «Прочее»)");
            }
        }

        public static string DefaultName(Vector3 position)
        {
            var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position) : Heightmap.Biome.None;
            // A Meadows position gives "$vnpc_settlement ($biome_meadows)"; with no world
            // generator or no biome, only the plain key is returned.
            return biome != Heightmap.Biome.None
                ? "$vnpc_settlement ($biome_" + biome.ToString().ToLowerInvariant() + ")"
                : "$vnpc_settlement";
        }

        public static string NameOf(ZDO zdo)
        {
            var custom = zdo.GetString(NameKey, "");
            // An empty or whitespace-only stored name falls back to the biome-based default.
            return string.IsNullOrWhiteSpace(custom) ? DefaultName(zdo.GetPosition()) : custom;
        }

        /// <summary>
        /// 1.5 units along the banner's forward direction.
        /// </summary>
        public static Vector3 StandPoint(ZDO zdo) => zdo.GetPosition() + zdo.GetRotation() * Vector3.forward * 1.5f;

        /// <summary>
        /// Returns the banner whose stand point is closest among those within radius, or null if
        /// none qualifies or ZDOMan is missing.
        /// </summary>
        public static ZDO FindBannerZdo(Vector3 standPoint, float radius = 4f) =>
            ZDOMan.instance == null ? null
                : System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(WorldScan.Of(PrefabName),
                        zdo => Vector3.Distance(StandPoint(zdo), standPoint) <= radius),
                    zdo => Vector3.Distance(StandPoint(zdo), standPoint)));

        public static bool IsBanner(ZDO zdo) => zdo != null && zdo.GetPrefab() == PrefabName.GetStableHashCode();

        public sealed class Info
        {
            public ZDOID Id;
            public string Name;
            public Vector3 Position;
            public int Kind; // 1 свои, 2 общие NPC, 0 неизвестно
        }

        public static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>("VNPC_SettlementsRequest", RPC_Request);
            ZRoutedRpc.instance.Register<ZPackage>("VNPC_SettlementsList", RPC_List);
        }

        public static void Request(System.Action<List<Info>> callback, int limit = MaxListed, bool includeNpc = false)
        {
            // Ids start at 1 and only grow for the life of the process.
            int id = ++s_nextRequest;
            s_pending[id] = (callback, limit);

            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(includeNpc);
            ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_SettlementsRequest", pkg);
        }

        private static void RPC_Request(long sender, ZPackage request)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            int id = request.ReadInt();
            // The flag is read only if bytes remain, so a package that carries just the id reads
            // as false.
            bool includeNpc = request.GetPos() < request.Size() && request.ReadBool();
            var banners = WorldScan.Of(PrefabName);
            if (!includeNpc) banners = banners.Where(zdo => !NpcSettlements.IsNpcBanner(zdo)).ToList();

            var pkg = new ZPackage();
            pkg.Write(id);
            // Layout: the id, the count, that many (ZDO id, name, stand point) entries, then a
            // trailing block of count bools for the kind.
            pkg.Write(banners.Count);
            foreach (var zdo in banners)
            {
                pkg.Write(zdo.m_uid);
                pkg.Write(NameOf(zdo));
                pkg.Write(StandPoint(zdo));
            }

            // Вид — отдельным блоком в конце, чтобы старый клиент читал только имена и позиции.
            foreach (var zdo in banners)
                pkg.Write(NpcSettlements.IsNpcBanner(zdo));

            // The answer is routed only to the player who asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_SettlementsList", pkg);
        }

        private static void RPC_List(long sender, ZPackage answer)
        {
            int id = answer.ReadInt();
            // Answers with an unknown or already-handled id are dropped.
            if (!s_pending.TryGetValue(id, out var pending)) return;
            s_pending.Remove(id);

            var list = new List<Info>();
            int count = answer.ReadInt();
            for (int i = 0; i < count; i++)
            {
                list.Add(new Info { Id = answer.ReadZDOID(), Name = answer.ReadString(), Position = answer.ReadVector3() });
            }
            // Вид приходит отдельным блоком; старый сервер его не шлёт, и тогда Kind остаётся 0.
            if (answer.GetPos() < answer.Size())
                foreach (var info in list) info.Kind = answer.ReadBool() ? 2 : 1;

            var player = Player.m_localPlayer;
            // With no local player, distances are measured from the world origin.
            var from = player != null ? player.transform.position : Vector3.zero;
            var ordered = list.OrderBy(info => Vector3.Distance(info.Position, from));
            // A limit of 0 or less returns every entry; with 15 banners and a limit of 10, the 10
            // nearest are passed to the callback.
            pending.Callback(System.Linq.Enumerable.ToList(pending.Limit > 0 ? ordered.Take(pending.Limit) : ordered));
        }
    }
}
