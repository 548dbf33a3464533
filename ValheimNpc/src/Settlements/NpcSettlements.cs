/*
 * Builds and removes foreign faction settlements. Spawn checks the place, levels the ground and
 * sets up a banner whose ZDO carries the settlement's uid, size, radius and faction. It places the
 * modules from Layout on a ring and the outlaw stakes on the rim, tagging each piece with the
 * faction and uid. It then puts residents on the recorded bed positions. The uid ties everything
 * together: IsNpcBanner, Has and RemoveNear all read it, and a zero value means "not an NPC
 * settlement". Tick lets the banner's owner restock supplies. The test buttons spawn a settlement
 * in front of the player or clear the nearby ones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Чужие поселения фракций (вольные бонды и изгои): то же «Знамя поселения», что у игроков,
    /// но с ключами NPC-поселения в ZDO; вокруг — дома из модулей (NpcModules) и шаблонов домов
    /// (HouseTemplates), их кровати, сундуки и жители. Работает только с частью «Фракции».
    /// </summary>
    internal static partial class NpcSettlements
    {
        // Ключи знамени NPC-поселения.
        internal static readonly int NpcUidKey = "vnpc_npc_uid".GetStableHashCode();
        /// <summary>
        /// Size, radius and faction are written once by Spawn. Pieces also get the faction key
        /// through Tag, so FactionOf works for both banners and pieces.
        /// </summary>
        internal static readonly int NpcSizeKey = "vnpc_npc_size".GetStableHashCode();
        internal static readonly int NpcRadiusKey = "vnpc_npc_radius".GetStableHashCode();
        internal static readonly int NpcFactionKey = "vnpc_npc_faction".GetStableHashCode();
        // Ключ каждой постройки поселения: ID поселения, которому она принадлежит.
        internal static readonly int PieceUidKey = "vnpc_npc_piece".GetStableHashCode();

        /// <summary>
        /// Spawn refuses any place whose nearest StartTemple lies closer than this on the ground
        /// plane.
        /// </summary>
        private const float StartClearance = 200f;

        /// <summary>Знамя NPC-поселения (а не игроков).</summary>
        internal static bool IsNpcBanner(ZDO zdo) =>
            zdo != null && Settlements.IsBanner(zdo) && zdo.GetLong(NpcUidKey, 0L) != 0L;

        /// <summary>Постройка принадлежит NPC-поселению.</summary>
        internal static bool Has(ZDO zdo) => zdo != null && zdo.GetLong(PieceUidKey, 0L) != 0L;

        /// <summary>
        /// A missing key reads as 0, which is then cast to VikingFaction.
        /// </summary>
        internal static VikingFaction FactionOf(ZDO zdo) =>
            zdo != null ? (VikingFaction)zdo.GetInt(NpcFactionKey, 0) : VikingFaction.None;

        /// <summary>Чья постройка: фракции NPC-поселения или ничья (VikingFaction.None — постройка игроков).</summary>
        internal static VikingFaction PieceFaction(Component piece)
        {
            if (piece == null) return VikingFaction.None;
            // Falls back to a parent ZNetView so that a child part of a piece still resolves to
            // its faction.
            ZNetView nview = piece.GetComponent<ZNetView>() ?? piece.GetComponentInParent<ZNetView>();
            return nview != null && nview.IsValid() ? FactionOf(nview.GetZDO()) : VikingFaction.None;
        }

        internal static void Notice(string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// The size is clamped into the token. For example, Outlaws with size 5 gives
        /// "$vnpc_npcsize_o3".
        /// </summary>
        internal static string SizeToken(VikingFaction faction, int size) =>
            "$vnpc_npcsize_" + (faction == VikingFaction.Outlaws ? "o" : "f") + Mathf.Clamp(size, 1, 3);

        /// <summary>
        /// Size 1 gives a radius of 26, size 2 gives 34 and size 3 gives 42. Sizes outside 1–3 are
        /// clamped first.
        /// </summary>
        private static float RadiusFor(int size) => 18f + 8f * Mathf.Clamp(size, 1, 3);

        /// <summary>Раз в 20 с от знамени: хозяин знамени пополняет припасы поселения.</summary>
        internal static void Tick(ZNetView banner)
        {
            // Only the banner's owner restocks, so just one client does it.
            if (banner == null || !banner.IsValid() || !banner.IsOwner() || !VikingModules.Factions) return;
            NpcUpkeep.Restock(banner.GetZDO());
        }

        // ---- проверочные кнопки ----

        /// <summary>Ставит поселение нужного размера перед игроком, без ожидания таймеров.</summary>
        internal static string SpawnForTest(VikingFaction faction, int size)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !VikingModules.Factions || faction == VikingFaction.None) return "$vnpc_test_failed";
            size = Mathf.Clamp(size, 1, 3);
            float radius = RadiusFor(size);
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            // The forward vector is flattened so the center lies on the ground plane. For size 2
            // the center is 34 + 8 = 42 m ahead, just outside the settlement's radius.
            Vector3 center = player.transform.position + forward.normalized * (radius + 8f);
            string problem;
            ZDO banner = Spawn(faction, size, center, out problem);
            // Spawn can fail without a reason token, so the generic failure token covers that
            // case.
            if (banner == null) return problem ?? "$vnpc_test_failed";
            return faction == VikingFaction.Outlaws ? "$vnpc_npc_spawned_outlaws" : "$vnpc_npc_spawned_friendly";
        }

        /// <summary>Убирает чужие поселения вокруг игрока: постройки, жителей и знамя.</summary>
        internal static string RemoveNear(float radius)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return "$vnpc_test_failed";
            List<SettlementBanner> banners = SettlementBanner.AllNear(player.transform.position, radius)
                .Where(b => IsNpcBanner(b.NetView.GetZDO())).ToList();
            foreach (SettlementBanner banner in banners)
            {
                long uid = banner.NetView.GetZDO().GetLong(NpcUidKey, 0L);
                // Every loaded ZNetView is scanned once for each banner. Residents are matched by
                // owner id, and pieces by their uid tag.
                foreach (ZNetView nview in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    if (nview == null || !nview.IsValid()) continue;
                    ZDO zdo = nview.GetZDO();
                    VikingNpc npc = nview.GetComponent<VikingNpc>();
                    // Only NPCs that have a faction and whose owner id equals this settlement's
                    // uid count as residents.
                    bool resident = npc != null && npc.Faction() != VikingFaction.None && npc.GetOwnerId() == uid;
                    if (resident || zdo.GetLong(PieceUidKey, 0L) == uid) Destroy(nview);
                }
                Plugin.Log.LogInfo($"Чужое поселение «{Settlements.NameOf(banner.NetView.GetZDO())}» убрано");
                Destroy(banner.NetView);
            }
            // The localized text is formatted with the number of banners removed.
            return string.Format(Localization.instance.Localize("$vnpc_test_npc_removed"), banners.Count);
        }

        private static void Destroy(ZNetView nview)
        {
            // Takes ownership first so this client may destroy the networked object.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(nview.gameObject);
        }

        // ---- постройка поселения ----

        /// <summary>Место годится для поселения? Иначе токен причины.</summary>
        private static string CheckPlace(Vector3 center)
        {
            // The Ashlands biome is refused outright.
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(center) == Heightmap.Biome.AshLands)
                return "$vnpc_npc_spawn_ashlands";
            if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation("StartTemple", center, out ZoneSystem.LocationInstance start)
                && Utils.DistanceXZ(start.m_position, center) < StartClearance)
                return "$vnpc_npc_spawn_start";
            return null;
        }

        /// <summary>Ставит знамя, дома, их обстановку и жителей. Возвращает ZDO знамени или null.</summary>
        internal static ZDO Spawn(VikingFaction faction, int size, Vector3 center, out string problem)
        {
            problem = CheckPlace(center);
            GameObject bannerPrefab = Settlements.BannerPrefab ?? ZNetScene.instance?.GetPrefab(Settlements.PrefabName);
            // The place check runs before the prefab check, so a bad place reports its own reason.
            if (problem != null) return null;
            if (bannerPrefab == null || NpcPrefab.Prefab == null)
            {
                Plugin.Log.LogWarning("Чужое поселение не поставить: нет префаба " + (bannerPrefab == null ? "знамени" : "викинга"));
                problem = "$vnpc_test_failed";
                return null;
            }
            float radius = RadiusFor(size);
            // The height is chosen over 60% of the radius. If that fails, PickHeight supplies the
            // problem token.
            if (!NpcTerrain.PickHeight(center, radius * 0.6f, out float height, out problem)) return null;
            center.y = height;
            NpcTerrain.Shape(center, height, radius * 0.6f, 8f, point => Utils.DistanceXZ(point, center) < 5f);

            // The uid is a random int shifted left by 16 and XOR-ed with the current ticks. The
            // loop retries on 0 because 0 marks an object as not belonging to an NPC settlement.
            long uid = 0L;
            while (uid == 0L) uid = ((long)Random.Range(1, int.MaxValue) << 16) ^ System.DateTime.UtcNow.Ticks;

            GameObject bannerGo = Object.Instantiate(bannerPrefab, center, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ZDO banner = bannerGo.GetComponent<ZNetView>().GetZDO();
            string letter = faction == VikingFaction.Outlaws ? "o" : "f";
            banner.Set(NpcUidKey, uid);
            banner.Set(NpcSizeKey, size);
            banner.Set(NpcRadiusKey, radius);
            banner.Set(NpcFactionKey, (int)faction);
            // The name token combines faction letter, size and a variant from 1 to 6, such as
            // "$vnpc_npcname_f2_4".
            banner.Set(Settlements.NameKey, $"$vnpc_npcname_{letter}{size}_{Random.Range(1, 7)}");

            // Дома по кругу, дверью к знамени.
            List<NpcModules.Module> houses = Layout(faction, size);
            List<Vector3> beds = new List<Vector3>();
            // Houses stand on a ring at 55% of the radius.
            float ring = radius * 0.55f;
            for (int i = 0; i < houses.Count; i++)
            {
                // The half-step offset spreads the houses evenly. With 4 houses they sit at 45°,
                // 135°, 225° and 315°.
                float angle = (i + 0.5f) * Mathf.PI * 2f / houses.Count;
                Vector3 at = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * ring;
                // Each house sits on the ground height at its own spot. Without a ZoneSystem it
                // uses the levelled center height.
                at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : height;
                Vector3 toCenter = center - at;
                toCenter.y = 0f;
                Place(houses[i], at, Quaternion.LookRotation(toCenter), faction, uid, beds);
            }

            // Колья изгоев — по краю.
            NpcModules.Module stakes = NpcModules.Get(NpcModules.StakesPrefab);
            // Outlaws get size × 2 stakes at 85% of the radius. Size 3 gives 6 stakes, 60° apart,
            // each turned 90° from its radial angle.
            if (faction == VikingFaction.Outlaws && stakes != null)
                for (int i = 0; i < size * 2; i++)
                {
                    float angle = i * Mathf.PI * 2f / (size * 2);
                    Vector3 at = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (radius * 0.85f);
                    at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : height;
                    Place(stakes, at, Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 90f, 0f), faction, uid, beds);
                }

            int residents = SpawnResidents(banner, faction, size, uid, radius, center, beds);
            Plugin.Log.LogInfo($"Чужое поселение ({faction}, размер {size}) у {center}: домов {houses.Count}, кроватей {beds.Count}, жителей {residents}");
            return banner;
        }

        /// <summary>Какие модули ставить: стандартные по размеру, часть домов — из шаблонов игроков.</summary>
        private static List<NpcModules.Module> Layout(VikingFaction faction, int size)
        {
            // Any size other than 1 or 2 gets the largest set, although callers clamp the size to
            // 1–3.
            string[] names;
            if (faction == VikingFaction.Outlaws)
                names = size == 1 ? new[] { NpcModules.HutPrefab, NpcModules.LeanToPrefab }
                    : size == 2 ? new[] { NpcModules.HutLongPrefab, NpcModules.HutPrefab, NpcModules.HutGablePrefab, NpcModules.LeanToPrefab, NpcModules.TowerOutlawPrefab }
                    : new[] { NpcModules.HutLongPrefab, NpcModules.HutLongPrefab, NpcModules.HutPrefab, NpcModules.HutGablePrefab, NpcModules.LeanToPrefab, NpcModules.HouseSmallPrefab, NpcModules.TowerOutlawPrefab };
            else
                names = size == 1 ? new[] { NpcModules.HousePrefab, NpcModules.HouseSmallPrefab }
                    : size == 2 ? new[] { NpcModules.HousePrefab, NpcModules.LonghousePrefab, NpcModules.CottageGablePrefab, NpcModules.HouseGablePrefab, NpcModules.StallPrefab }
                    : new[] { NpcModules.HallPrefab, NpcModules.LonghousePrefab, NpcModules.HousePrefab, NpcModules.HouseTallPrefab, NpcModules.HouseGablePrefab, NpcModules.CottageGablePrefab, NpcModules.StallPrefab, NpcModules.TowerPrefab };

            List<NpcModules.Module> templates = HouseTemplates.ModulesFor(faction);
            List<NpcModules.Module> result = new List<NpcModules.Module>();
            foreach (string name in names)
            {
                NpcModules.Module module = NpcModules.Get(name);
                // Only modules with beds can be swapped, with a 50% chance, for a random player
                // house template of this faction.
                if (module != null && module.Beds > 0 && templates.Count > 0 && Random.value < 0.5f)
                    module = templates[Random.Range(0, templates.Count)];
                // Names with no registered module are dropped, so a settlement can have fewer
                // houses than listed.
                if (module != null) result.Add(module);
            }
            return result;
        }

        /// <summary>Ставит модуль и его постройки (кровати, сундуки, двери, факелы), все с меткой поселения.</summary>
        private static void Place(NpcModules.Module module, Vector3 at, Quaternion rotation, VikingFaction faction, long uid, List<Vector3> beds)
        {
            GameObject root = Object.Instantiate(module.Prefab, at, rotation);
            ZDO rootZdo = Tag(root, faction, uid);
            // The house template data is stored on the root ZDO alongside the tag.
            if (rootZdo != null && !string.IsNullOrEmpty(module.TemplateData)) rootZdo.Set(HouseTemplates.DataKey, module.TemplateData);
            foreach (NpcModules.Slot slot in module.Slots)
            {
                GameObject prefab = NpcModules.Prefab(slot.Prefab);
                if (prefab == null) continue;
                // The slot offset is rotated with the house, so slots keep their place relative to
                // the door.
                Vector3 position = at + rotation * slot.Position;
                GameObject part = Object.Instantiate(prefab, position, rotation * slot.Rotation);
                Tag(part, faction, uid);
                // Bed positions are collected in placement order, and residents are later put at
                // the same indices.
                if (part.GetComponent<Bed>() != null) beds.Add(position);
            }
        }

        /// <summary>
        /// Returns null when the object has no valid ZNetView, and then nothing is tagged.
        /// </summary>
        private static ZDO Tag(GameObject go, VikingFaction faction, long uid)
        {
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return null;
            ZDO zdo = nview.GetZDO();
            zdo.Set(NpcFactionKey, (int)faction);
            zdo.Set(PieceUidKey, uid);
            return zdo;
        }

        /// <summary>Жители: вожак, стражи, торговец у бондов, остальные — работники. По одному на кровать
        /// (без модулей — по размеру поселения).</summary>
        private static int SpawnResidents(ZDO banner, VikingFaction faction, int size, long uid, float radius, Vector3 center, List<Vector3> beds)
        {
            // Residents are one per bed, clamped to 2..4×size. With no beds, size 1 gives 2
            // residents; 10 beds at size 2 are clamped to 8.
            int count = Mathf.Clamp(beds.Count > 0 ? beds.Count : size * 2, 2, 4 * size);
            VikingJob[] jobs = faction == VikingFaction.Outlaws
                ? new[] { VikingJob.Hunter, VikingJob.Woodcutter, VikingJob.Gatherer }
                : new[] { VikingJob.Farmer, VikingJob.Woodcutter, VikingJob.Gatherer, VikingJob.Miner, VikingJob.Cook, VikingJob.Fisher };
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // For Freeholders of size 2 with 4 residents: index 0 is Chief, 1 is Guard, 2 is a
                // Worker (Gatherer) and 3 is Trader. At size 1 with 2 residents, index 0 is Guard
                // and 1 is a Worker.
                NpcRole role = i == 0 && size >= 2 ? NpcRole.Chief
                    : i < 1 + size / 2 ? NpcRole.Guard
                    : i == count - 1 && faction == VikingFaction.Freeholders && size >= 2 ? NpcRole.Trader
                    : NpcRole.Worker;
                VikingJob job = role == NpcRole.Worker ? jobs[i % jobs.Length] : VikingJob.None;
                // Residents beyond the bed list stand on a 3 m circle around the center, 0.5 m
                // above it.
                Vector3 at = i < beds.Count
                    ? beds[i] + Vector3.up * 0.5f
                    : center + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * 3f + Vector3.up * 0.5f;
                GameObject go = Object.Instantiate(NpcPrefab.Prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                VikingNpc npc = go.GetComponent<VikingNpc>();
                // Instances without a VikingNpc are skipped and not counted, so the return value
                // can be below count.
                if (npc == null) continue;
                npc.SetupNpcResident(banner, faction, role, job, uid, radius);
                spawned++;
            }
            return spawned;
        }
    }
}
