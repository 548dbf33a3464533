/*
 * Builds settlement structures (houses, huts, a stall, two towers and a stake wall) as composite
 * prefabs assembled from Valheim's own floor, wall, roof, door and pole pieces, and records each
 * one as a Module with its footprint, bed count and furniture slots. Register runs every builder,
 * passes each result to Jotunn's PrefabManager and stores it in s_modules, which Ready, Get and
 * IsModule then read. Builders create a root with CreateRoot and add children with AddPart, which
 * resolves a name with Prefab, positions the piece from PieceBounds through ByBounds and calls
 * Strip so the child keeps only its geometry. Piece sizes and roof slopes are measured once per
 * prefab name and cached in s_bounds and s_slopes; slopes come from raycasting a stripped copy
 * placed at ProbeOrigin.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    // Модули чужих поселений — собственные префабы, собранные из стен и
    // пристроек самого Valheim. Размер каждого модуля известен заранее.
    internal static class NpcModules
    {
        /// <summary>
        /// Names of the module prefabs built here; each is the name given to its root and the key
        /// the module is stored under in s_modules.
        /// </summary>
        internal const string HousePrefab = "vnpc_npc_house";
        internal const string HouseSmallPrefab = "vnpc_npc_house_small";
        internal const string LonghousePrefab = "vnpc_npc_longhouse";
        internal const string HouseTallPrefab = "vnpc_npc_house_tall";
        internal const string HutLongPrefab = "vnpc_npc_hut_long";
        internal const string LeanToPrefab = "vnpc_npc_leanto";
        internal const string HouseGablePrefab = "vnpc_npc_house_gable";
        internal const string CottageGablePrefab = "vnpc_npc_cottage";
        internal const string HallPrefab = "vnpc_npc_hall";
        internal const string HutGablePrefab = "vnpc_npc_hut_gable";
        internal const string StallPrefab = "vnpc_npc_stall";
        internal const string TowerPrefab = "vnpc_npc_tower";
        internal const string TowerOutlawPrefab = "vnpc_npc_tower_o";
        internal const string HutPrefab = "vnpc_npc_hut";
        internal const string StakesPrefab = "vnpc_npc_stakes";

        /// <summary>
        /// Registered modules keyed by Module.Name; Add overwrites an entry with the same name.
        /// </summary>
        private static readonly Dictionary<string, Module> s_modules = new Dictionary<string, Module>();

        /// <summary>
        /// True only when both the standard house and the hut were built, so a failed Register or a
        /// missing wall or floor piece leaves it false.
        /// </summary>
        internal static bool Ready { get { return s_modules.ContainsKey(HousePrefab) && s_modules.ContainsKey(HutPrefab); } }
        /// <summary>
        /// Returns null for a name that was never registered instead of throwing.
        /// </summary>
        internal static Module Get(string name) { return s_modules.TryGetValue(name, out Module module) ? module : null; }
        internal static bool IsModule(GameObject go)
        {
            // Matches by prefab name, so spawned instances count as well; "vnpc_tpl_house" is also
            // accepted even though it is not a key in s_modules.
            return go != null && (s_modules.ContainsKey(Utils.GetPrefabName(go)) || Utils.GetPrefabName(go) == "vnpc_tpl_house");
        }

        // Размер куска — по его коллайдерам, запоминается по имени префаба.
        private static readonly Dictionary<string, Bounds> s_bounds = new Dictionary<string, Bounds>();
        /// <summary>
        /// One furniture or door position inside a module; Prefab holds the name list exactly as
        /// written, including any "|" alternatives.
        /// </summary>
        internal sealed class Slot { public string Prefab; public Vector3 Position; public Quaternion Rotation; }

        /// <summary>
        /// Description of a built module: its root prefab plus the footprint and slots used when
        /// the module is placed.
        /// </summary>
        internal sealed class Module
        {
            public string Name;
            public GameObject Prefab;
            public Vector2 HalfSize;      // полуразмер по X и Z
            public float Length;          // для одномерных модулей (заборы)
            public int Beds;              // сколько кроватей в модуле
            public string TemplateData;
            public readonly List<Slot> Slots = new List<Slot>();
        }

        /// <summary>
        /// Gives other code the same stripping that AddPart applies to its own pieces.
        /// </summary>
        internal static void StripPart(GameObject part) { Strip(part); }

        // Какой из вариантов сейчас есть в игре: старый и обновлённый префабы носят
        // разные имена, а универсального в ZNetScene нет.
        internal static GameObject Prefab(string names)
        {
            // Tries each "|"-separated name in order and returns the first one found, checking the
            // live ZNetScene first and Jotunn's prefab cache second; returns null when no name
            // resolves, and callers skip the piece in that case.
            foreach (string name in names.Split('|'))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (go == null) go = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (go != null) return go;
            }
            return null;
        }

        /// <summary>
        /// Measures the non-trigger colliders of a prefab in the prefab root's local space and
        /// caches the result by prefab name, so later calls for the same name return the first
        /// measurement.
        /// </summary>
        internal static Bounds PieceBounds(GameObject prefab)
        {
            if (s_bounds.TryGetValue(prefab.name, out Bounds cached)) return cached;

            // Each collider's box is carried into root space through this matrix combined with the
            // collider's own transform, so scaled or rotated children are measured where they
            // actually sit.
            Matrix4x4 worldToLocal = prefab.transform.worldToLocalMatrix;
            bool any = false;
            Bounds total = new Bounds();
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger) continue;
                Bounds local;
                // Box, mesh, capsule and sphere colliders each give a local box; any other
                // collider type, or a mesh collider without a mesh, is ignored.
                if (col is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (col is MeshCollider mesh && mesh.sharedMesh != null) local = mesh.sharedMesh.bounds;
                else if (col is CapsuleCollider cap)
                {
                    // A capsule is a 2r cube stretched to its height along its axis; the Max keeps
                    // a height below 2r from making it shorter than its radius allows.
                    Vector3 s = Vector3.one * cap.radius * 2f; s[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                    local = new Bounds(cap.center, s);
                }
                else if (col is SphereCollider sph) local = new Bounds(sph.center, Vector3.one * sph.radius * 2f);
                else continue;

                Matrix4x4 colWorld = worldToLocal * col.transform.localToWorldMatrix;
                // The three low bits of i choose the sign on each axis, so i from 0 to 7 visits
                // all eight corners, for example i = 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    corner = colWorld.MultiplyPoint3x4(corner);
                    // The first corner seeds the box so the zero-sized default Bounds at the
                    // origin is never counted as a point.
                    if (!any) { total = new Bounds(corner, Vector3.zero); any = true; }
                    else total.Encapsulate(corner);
                }
            }
            // With no usable collider the piece is treated as a 2-unit cube whose bottom sits at y
            // = 0.
            if (!any) total = new Bounds(Vector3.up, Vector3.one * 2f);
            s_bounds[prefab.name] = total;
            Plugin.Log.LogInfo($"Чужое поселение: размер «{prefab.name}» {total.size.x:0.00}×{total.size.y:0.00}×{total.size.z:0.00}, центр {total.center}");
            return total;
        }

        // Стоящий на земле кусок складывают на точку, сдвинутую так, чтобы его
        // МОДЕЛЬНЫЙ центр, а не origin компонента, пришёлся в слот модуля.

        private static Vector3 ByBounds(GameObject prefab, Vector3 point, float bottom, Quaternion rotation)
        {
            Bounds bounds = PieceBounds(prefab);
            // The XZ offset of the collider centre is rotated with the piece, then subtracted, so
            // the visual centre lands on point, while bounds.min.y lifts the piece so its lowest
            // collider point rests at bottom.
            Vector3 shift = rotation * new Vector3(bounds.center.x, 0f, bounds.center.z);
            return new Vector3(point.x - shift.x, bottom - bounds.min.y, point.z - shift.z);
        }

        // Поворот префаба так, чтобы его длинная сторона шла вдоль выбранной оси.

        private static Quaternion AlongLong(GameObject prefab, Quaternion baseRotation, bool alongX)
        {
            Bounds bounds = PieceBounds(prefab);
            // Compares the measured X and Z extents and turns the piece by 90 degrees only when
            // its long side does not already lie along the requested axis; for a wall 2 wide and
            // 0.2 deep, alongX gives 0 degrees and alongZ gives 90.
            bool longIsX = bounds.size.x >= bounds.size.z;
            return baseRotation * Quaternion.Euler(0f, longIsX == alongX ? 0f : 90f, 0f);
        }

        // ---- сборка модулей ----

        internal static void Register()
        {
            // Стены, пол и крыши берём из префабов Valheim.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Any exception stops the builders that follow it and is logged as a warning, while a
            // builder returning null is simply skipped by Add.
            try
            {
                Add(BuildHouse(HousePrefab, 3, 2, 3, torch: true, breakable: false));
                Add(BuildHouse(HouseSmallPrefab, 2, 2, 2, torch: true, breakable: false));
                Add(BuildHouse(LonghousePrefab, 4, 2, 4, torch: true, breakable: false));
                Add(BuildHouse(HouseTallPrefab, 3, 3, 3, torch: true, breakable: false, storeys: 2));
                Add(BuildHouse(HutPrefab, 2, 2, 2, torch: false, breakable: true));
                Add(BuildHouse(HutLongPrefab, 3, 2, 3, torch: false, breakable: true));
                Add(BuildHouse(LeanToPrefab, 2, 2, 2, torch: false, breakable: true, openFront: true));
                Add(BuildHouse(HouseGablePrefab, 3, 2, 3, torch: true, breakable: false, roof: RoofKind.Gable45));
                Add(BuildHouse(CottageGablePrefab, 2, 2, 2, torch: true, breakable: false, roof: RoofKind.Gable45));
                Add(BuildHouse(HallPrefab, 4, 4, 4, torch: true, breakable: false, roof: RoofKind.Gable26));
                Add(BuildHouse(HutGablePrefab, 2, 2, 2, torch: false, breakable: true, roof: RoofKind.Gable45));
                Add(BuildStall(StallPrefab));
                Add(BuildTower(TowerPrefab, breakable: false));
                Add(BuildTower(TowerOutlawPrefab, breakable: true));
                Add(BuildStakes());
                Plugin.Log.LogInfo($"Модули чужих поселений готовы: {s_modules.Count}");

                // HouseTemplates is handed a factory that makes non-breakable roots the same way
                // the modules get theirs.
                HouseTemplates.Register(name => CreateRoot(name, breakable: false));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Модули чужих поселений не собрались: " + ex);
            }
        }

        private static void Add(Module module)
        {
            if (module == null) return;
            // The root is registered with Jotunn before the module becomes visible through Get.
            PrefabManager.Instance.AddPrefab(module.Prefab);
            s_modules[module.Name] = module;
        }

        // Общий корень модуля. Разрушаемый получает Destructible и выпадение дерева.
        private static GameObject CreateRoot(string name, bool breakable)
        {
            // The root carries no mesh, filter or collider of its own; its shape and collision
            // come entirely from the child pieces.
            GameObject root = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            Object.DestroyImmediate(root.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(root.GetComponent<MeshFilter>());
            Object.DestroyImmediate(root.GetComponent<Collider>());
            // The NpcModule component added next is the only behaviour on the root apart from the
            // breakable extras.
            root.layer = LayerMask.NameToLayer("piece");
            NpcModule comp = root.AddComponent<NpcModule>();

            if (breakable)
            {
                // Hit and destroy effects are borrowed from the vanilla wooden wall when it
                // exists; without it the Destructible keeps no effects.
                WearNTear template = Prefab("woodwall|wood_wall")?.GetComponent<WearNTear>();
                // Health, tool tier and noise here are shared by every breakable module;
                // BuildStakes lowers the health afterwards.
                Destructible d = root.AddComponent<Destructible>();
                d.m_destructibleType = DestructibleType.Default;
                d.m_health = 500f;
                d.m_minToolTier = 0;
                d.m_hitNoise = 40f; d.m_destroyNoise = 60f;
                if (template != null)
                {
                    d.m_hitEffect = template.m_hitEffect;
                    d.m_destroyedEffect = template.m_destroyedEffect;
                }
                GameObject wood = Prefab("Wood");
                if (wood != null)
                {
                    DropOnDestroyed drop = root.AddComponent<DropOnDestroyed>();
                    // Destroying a breakable module always drops exactly one stack of 4 to 8 Wood,
                    // provided the Wood prefab was found.
                    drop.m_dropWhenDestroyed = new DropTable
                    {
                        m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f,
                        m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = wood, m_stackMin = 4, m_stackMax = 8, m_weight = 1f } }
                    };
                }
                comp.m_breakable = true;
            }
            return root;
        }

        // Кусок по имени с его модельной ориентацией.
        internal static void AddPart(GameObject root, string names, Vector3 point, float bottom, Quaternion rotation)
        {
            // An unresolved name leaves the module without that piece rather than failing the
            // whole build.
            GameObject prefab = Prefab(names);
            if (prefab == null) return;
            Vector3 position = ByBounds(prefab, point, bottom, rotation);
            GameObject part = Object.Instantiate(prefab, root.transform);
            // Keeping the plain prefab name lets PieceBounds and other name lookups treat the copy
            // like its source prefab.
            part.name = prefab.name;
            part.transform.localPosition = position;
            part.transform.localRotation = rotation;
            Strip(part);
        }

        // Кусок не должен облететь: постоянное здоровье и расписание износа чужих
        // префабов он тянет в модуль. Прочность — только у корня модуля.
        private static void Strip(GameObject part)
        {
            // The new-state model is switched on and the worn, broken and wet models switched off
            // before WearNTear is removed, so the piece keeps showing as freshly built.
            foreach (WearNTear wnt in part.GetComponentsInChildren<WearNTear>(true))
            {
                if (wnt.m_new != null) wnt.m_new.SetActive(true);
                if (wnt.m_worn != null) wnt.m_worn.SetActive(false);
                if (wnt.m_broken != null) wnt.m_broken.SetActive(false);
                if (wnt.m_wet != null) wnt.m_wet.SetActive(false);
            }
            foreach (WearNTear wnt2 in part.GetComponentsInChildren<WearNTear>(true)) Object.DestroyImmediate(wnt2);
            // Three passes over all behaviours except ZNetView give a component that was not
            // removed on an earlier pass another attempt.
            for (int pass = 0; pass < 3; pass++)
                foreach (MonoBehaviour comp in part.GetComponentsInChildren<MonoBehaviour>(true))
                    if (comp != null && !(comp is ZNetView)) Object.DestroyImmediate(comp);
            // ZNetView instances are removed only after the other behaviours are gone, followed by
            // the rigidbodies, so the part has neither network identity nor physics body of its
            // own.
            foreach (ZNetView zNetView in part.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(zNetView);
            foreach (Rigidbody rb in part.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        }

        private static Slot SlotAt(string names, Vector3 position, Quaternion rotation)
        {
            return new Slot { Prefab = names, Position = position, Rotation = rotation };
        }

        internal enum RoofKind { Flat, Gable26, Gable45 }

        /// <summary>
        /// Lays out a w by d grid of floor cells, surrounds it with wall pieces for each storey,
        /// adds a gable or flat roof, then records door, bed, chest, rug and torch positions as
        /// slots rather than building them.
        /// </summary>
        private static Module BuildHouse(string name, int w, int d, int beds, bool torch, bool breakable,
            int storeys = 1, bool openFront = false, RoofKind roof = RoofKind.Flat)
        {
            GameObject wall = Prefab("woodwall|wood_wall");
            GameObject floor = Prefab("wood_floor");
            // A lean-to gets no door and no front wall at all.
            GameObject door = openFront ? null : Prefab("wood_door");
            // Without a floor or wall piece no module is built, and Add ignores the null.
            if (floor == null || wall == null)
            {
                Plugin.Log.LogWarning("Модуль " + name + ": нет пола или стены");
                return null;
            }
            GameObject root = CreateRoot(name, breakable);
            Module m = new Module { Name = name, Prefab = root };
            Quaternion along = Quaternion.identity;

            // сетка пола — чтобы крыша легла на углы, а не висела куском
            Bounds fb = PieceBounds(floor);
            // Cell size comes from the measured floor piece, at least 0.5 per side; with a 2 by 2
            // floor piece and w = 3, d = 2 the footprint is 6 by 4 and HalfSize is (3, 2).
            float cellX = Mathf.Max(0.5f, fb.size.x), cellZ = Mathf.Max(0.5f, fb.size.z);
            // Floor pieces sit 0.02 above the ground, so walls and furniture start at that lift
            // plus the floor thickness.
            float floorTop = 0.02f + fb.size.y;
            float hw = w * cellX / 2f, hd = d * cellZ / 2f;
            m.HalfSize = new Vector2(hw, hd);

            for (int gx = 0; gx < w; gx++)
                for (int gz = 0; gz < d; gz++)
                    AddPart(root, "wood_floor", new Vector3(-hw + cellX * (gx + 0.5f), 0f, -hd + cellZ * (gz + 0.5f)), 0.02f, along);

            // стены — куски собираются вдоль нужной оси; передний край с
            // дверью — на жилом доме, свободный на лежанке
            Bounds wb = PieceBounds(wall);
            // A wall segment is as long as the longer horizontal side of the wall piece, and one
            // storey is as tall as the wall piece.
            float seg = Mathf.Max(0.5f, Mathf.Max(wb.size.x, wb.size.z));
            float wallH = Mathf.Max(0.5f, wb.size.y);
            Quaternion alongX = AlongLong(wall, along, true), alongZ = AlongLong(wall, along, false);
            // Segments per side are rounded, so a 6 wide front with 2 long segments gives nx = 3
            // and a door at index 1, the middle one.
            int nx = Mathf.Max(1, Mathf.RoundToInt(w * cellX / seg));
            int nz = Mathf.Max(1, Mathf.RoundToInt(d * cellZ / seg));
            int doorIndex = nx / 2;
            for (int st = 0; st < storeys; st++)
            {
                float slabBottom = floorTop + wallH * st;
                for (int px = 0; px < nx; px++)
                {
                    float cx = -hw + seg * (px + 0.5f);
                    // The door slot exists only on the ground storey of a closed front; upper
                    // storeys place a wall at the door position instead.
                    if (st == 0 && px == doorIndex && door != null)
                    {
                        Quaternion dr = AlongLong(door, along, true);
                        m.Slots.Add(SlotAt("wood_door", ByBounds(door, new Vector3(cx, 0f, hd), floorTop, dr), dr));
                    }
                    else if (!openFront)
                        AddPart(root, "woodwall|wood_wall", new Vector3(cx, 0f, hd), slabBottom, alongX);
                    // The back wall is built on every storey, the front wall only when the front
                    // is not open.
                    AddPart(root, "woodwall|wood_wall", new Vector3(cx, 0f, -hd), slabBottom, alongX);
                }
                for (int pz = 0; pz < nz; pz++)
                {
                    float cz = -hd + seg * (pz + 0.5f);
                    // Side walls use the rotation that turns the long side along Z, placed at x =
                    // -hw and x = hw.
                    AddPart(root, "woodwall|wood_wall", new Vector3(-hw, 0f, cz), slabBottom, alongZ);
                    AddPart(root, "woodwall|wood_wall", new Vector3(hw, 0f, cz), slabBottom, alongZ);
                }
            }

            // плоская крыша — из кусков пола Valheim, по сетке пола, если двускатная не вышла
            float roofY = floorTop + wallH * storeys;
            // The flat roof is used for RoofKind.Flat, for any open-front house, and when
            // GableRoof cannot measure its slope piece and so returns false before adding
            // anything.
            if (roof == RoofKind.Flat || openFront || !GableRoof(root, w * cellX, d * cellZ, roofY, roof, closeGables: true))
                for (int gx = 0; gx < w; gx++)
                    for (int gz = 0; gz < d + 1; gz++)
                        AddPart(root, "wood_floor", new Vector3(-hw + cellX * (gx + 0.5f), 0f, -hd + cellZ * (gz + 0.5f)), roofY, along);

            // лежанки: не вылезать за настил и не стоять вплотную друг к другу
            GameObject bed = Prefab("bed");
            if (bed != null && beds > 0)
            {
                // Beds are turned so their long side runs along Z, then spaced along X and pushed
                // against the back wall.
                Quaternion bedRot = AlongLong(bed, along, false);
                Bounds bb = PieceBounds(bed);
                float bw = Mathf.Max(bb.size.x, bb.size.z), bdd = Mathf.Min(bb.size.x, bb.size.z);
                // As many beds as fit the width minus a 0.2 margin on each side, each taking its
                // short side plus 0.35; with a width of 6 and a 1 wide bed that is floor(5.6 /
                // 1.35) = 4, so three requested beds all fit.
                int fit = Mathf.Max(1, Mathf.FloorToInt((w * cellX - 0.4f) / (bdd + 0.35f)));
                int actual = Mathf.Min(beds, fit);
                // The usable width is split evenly between the beds that fit, for example 5.6 / 3
                // ≈ 1.87 apart, and Beds reports that number rather than the requested one.
                float step = (w * cellX - 0.4f) / actual;
                for (int i = 0; i < actual; i++)
                    m.Slots.Add(SlotAt("bed", new Vector3(-hw + 0.2f + step * (i + 0.5f), floorTop, -hd + bw / 2f + 0.25f), bedRot));
                m.Beds = actual;
            }
            // Every house gets a chest slot near the front-left corner inside the walls.
            m.Slots.Add(SlotAt("piece_chest_wood", new Vector3(-hw + 0.8f, floorTop, hd - 0.9f), along));
            // A rug slot is added only when either side has at least three cells.
            if (d >= 3 || w >= 3) m.Slots.Add(SlotAt("rug_deer|rug_wolf|rug_fur", new Vector3(hw * 0.35f, floorTop, hd - 1.4f), along));
            // The torch slot stands outside, 1.1 beyond the front wall at ground level.
            if (torch) m.Slots.Add(SlotAt("piece_groundtorch_wood|piece_groundtorch", new Vector3(seg * 0.9f, 0f, hd + 1.1f), along));
            return m;
        }

        // ---- крыши ----

        private sealed class SlopeInfo
        {
            /// <summary>
            /// Measured description of a sloped roof piece; all values are in the piece's own
            /// unrotated frame.
            /// </summary>
            public GameObject Prefab;
            public Vector3 Downhill;      // направление вниз по склону, XZ
            /// <summary>
            /// Run is the length along the slope, Rise the height gained over Run, Width the size
            /// across the slope, Tan the height gained per unit of run, and MidHeight the surface
            /// height at the piece centre above its lowest collider point.
            /// </summary>
            public float Run, Rise, Width, Tan, MidHeight;
        }

        // Уклон крыши прощупывается лучами по копии префаба и запоминается по имени.
        private static SlopeInfo Slope(string names)
        {
            GameObject prefab = Prefab(names);
            if (prefab == null) return null;
            // A failed probe is cached as null too, so each piece is probed at most once and every
            // later call gets the same null.
            if (!s_slopes.TryGetValue(prefab.name, out SlopeInfo info))
            {
                info = ProbeSlope(prefab);
                s_slopes[prefab.name] = info;
                Plugin.Log.LogInfo(info == null
                    ? $"Чужое поселение: уклон «{prefab.name}» прощупать не вышло — без него"
                    : $"Чужое поселение: уклон «{prefab.name}» вниз к {info.Downhill}, скат {info.Run:0.00}, подъём {info.Rise:0.00}, ширина {info.Width:0.00}");
            }
            return info;
        }

        /// <summary>
        /// Builds a stripped copy of the piece, raycasts down onto it at its centre and at 30
        /// percent of its size in four directions, and derives the steeper axis and its gradient by
        /// finite differences.
        /// </summary>
        private static SlopeInfo ProbeSlope(GameObject prefab)
        {
            GameObject probe = new GameObject("vnpc_probe");
            // The parent stays inactive while the copy is made and stripped, so the copy's scripts
            // are removed before they would wake.
            probe.SetActive(false);
            try
            {
                GameObject copy = Object.Instantiate(prefab, probe.transform);
                Strip(copy);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                probe.transform.position = ProbeOrigin;
                probe.SetActive(true);
                // Colliders are synced right after the move so the raycasts below hit the copy at
                // its new position.
                Physics.SyncTransforms();

                Bounds b = PieceBounds(prefab);
                float Height(float x, float z)
                {
                    // Rays start 5 above the piece's top and reach 10 below its bottom, test all
                    // layers and ignore triggers; a miss gives NaN and the whole probe fails.
                    if (!Physics.Raycast(ProbeOrigin + new Vector3(x, b.max.y + 5f, z), Vector3.down, out RaycastHit hit, b.size.y + 10f, -1, QueryTriggerInteraction.Ignore))
                        return float.NaN;
                    return hit.point.y - ProbeOrigin.y;
                }
                float px = b.size.x * 0.3f, pz = b.size.z * 0.3f;
                float east = Height(b.center.x + px, b.center.z), west = Height(b.center.x - px, b.center.z);
                float north = Height(b.center.x, b.center.z + pz), south = Height(b.center.x, b.center.z - pz);
                float mid = Height(b.center.x, b.center.z);
                if (float.IsNaN(east) || float.IsNaN(west) || float.IsNaN(north) || float.IsNaN(south) || float.IsNaN(mid) || px < 0.01f || pz < 0.01f) return null;

                // The gradient on each axis is the height difference over the 2 * 0.3 * size
                // distance between samples, for example heights 1.6 and 0.4 across a 2 wide piece
                // give (1.6 - 0.4) / 1.2 = 1.
                float dEast = (east - west) / (2f * px), dNorth = (north - south) / (2f * pz);
                bool inX = Mathf.Abs(dEast) >= Mathf.Abs(dNorth);
                float rise = inX ? dEast : dNorth;
                // A gradient below 0.2 on the steeper axis is treated as flat and rejected.
                if (Mathf.Abs(rise) < 0.2f) return null;   // плоская «крыша» не подходит

                float run = inX ? b.size.x : b.size.z;
                return new SlopeInfo
                {
                    Prefab = prefab,
                    Downhill = (inX ? Vector3.right : Vector3.forward) * -Mathf.Sign(rise),
                    Run = run, Rise = Mathf.Abs(rise) * run,
                    Width = inX ? b.size.z : b.size.x,
                    Tan = Mathf.Abs(rise),
                    MidHeight = mid - b.min.y
                };
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Чужое поселение: не прощупать «{prefab.name}»: {e.Message}");
                return null;
            }
            finally { Object.DestroyImmediate(probe); }
        }

        private static Quaternion Yaw(Vector3 from, Vector3 to)
        {
            // Yaw about the vertical axis that turns the from direction onto the to direction,
            // used to point a piece's downhill side outward.
            return Quaternion.Euler(0f, Vector3.SignedAngle(from, to, Vector3.up), 0f);
        }

        // Двускатная крыша: половина пролёта в каждую сторону.
        private static bool GableRoof(GameObject root, float width, float depth, float wallTop, RoofKind kind, bool closeGables)
        {
            // Lays rows of slope pieces from each long wall toward the ridge and, when they fit
            // closely enough, closes the two ends with wall roof pieces; it returns false only
            // when the slope piece cannot be measured or is narrower than 0.5.
            SlopeInfo slope = Slope(kind == RoofKind.Gable45 ? "wood_roof_45" : "wood_roof");
            if (slope == null || slope.Width < 0.5f) return false;
            float along = slope.Width;
            float riseStep = slope.Tan * along;
            float half = depth / 2f;
            // Rows needed to cover half the depth, with a 0.05 tolerance so a near-exact fit adds
            // no extra row: half 2 and width 2 give one row, half 3 and width 2 give two.
            int rows = Mathf.Max(1, Mathf.CeilToInt(half / along - 0.05f));
            float over = rows * along - half;          // на сколько ряды длиннее дома
            // When rows are longer than half the depth the whole slope is shifted outward by over
            // and lowered by Tan * over so the ridge stays at its height; half 3, width 2 and Tan
            // 1 give over 1 and raise 1.
            float raise = slope.Tan * over;            // на сколько конёк поднят
            float half2 = width / 2f;
            int cols = Mathf.Max(1, Mathf.RoundToInt(width / along));
            float col = width / cols;
            foreach (int side in new[] { 1, -1 })
            {
                Quaternion rot = Yaw(slope.Downhill, new Vector3(0f, 0f, side));
                for (int i = 0; i < rows; i++)
                {
                    // Row 0 is the outermost and lowest one, and each following row moves one
                    // width toward the ridge and one riseStep higher.
                    float z = side * (half + over - along * (i + 0.5f));
                    float bottom = wallTop - raise + riseStep * i;
                    for (int c = 0; c < cols; c++)
                        AddPart(root, slope.Prefab.name, new Vector3(-half2 + col * (c + 0.5f), 0f, z), bottom, rot);
                }
            }
            // End caps are skipped when asked, or when rows overhang by more than 0.3, since the
            // caps are placed without that shift.
            if (!closeGables || over > 0.3f) return true;
            SlopeInfo cap = Slope(kind == RoofKind.Gable45 ? "wood_wall_roof_45" : "wood_wall_roof");
            GameObject filler = Prefab(kind == RoofKind.Gable45 ? "woodwall|wood_wall" : "wood_wall_half|woodwall");
            // Without a measurable cap piece the roof stays open at its ends but still counts as
            // built.
            if (cap == null) return true;
            foreach (int gable in new[] { 1, -1 }) foreach (int side in new[] { 1, -1 })
            {
                Quaternion rot = Yaw(cap.Downhill, new Vector3(0f, 0f, side));
                for (int i = 0; i < rows; i++)
                {
                    float z = side * (half - along * (i + 0.5f));
                    // торец сидит заподлицо с кромкой ската и перекрывает ступень
                    // между ним и боковой крышей (чуть ниже и не шире ската)
                    float overlap = 0.15f;
                    // The cap is lowered so its surface sits 0.15 below the matching slope row,
                    // measured between the two pieces' mid heights.
                    float bottom = wallTop - raise + riseStep * i + slope.MidHeight - overlap - cap.MidHeight;
                    AddPart(root, cap.Prefab.name, new Vector3(gable * half2, 0f, z), bottom, rot);
                    // Row i gets i filler walls stacked from the wall top in riseStep increments,
                    // filling the space under caps that sit higher up the slope; row 0 gets none.
                    for (int k = 0; k < i && filler != null; k++)
                        AddPart(root, filler.name, new Vector3(gable * half2, 0f, z), wallTop + riseStep * k, AlongLong(filler, Quaternion.identity, false));
                }
            }
            return true;
        }

        /// <summary>
        /// Stacks pole pieces from height from to height to at one point, using the first candidate
        /// pole that is taller than it is wide.
        /// </summary>
        private static void AddPole(GameObject root, float x, float z, float from, float to)
        {
            GameObject prefab = null;
            foreach (string names in new[] { "wood_pole_log_4", "wood_pole2", "wood_pole" })
            {
                GameObject p = Prefab(names);
                Bounds pb = p != null ? PieceBounds(p) : new Bounds();
                if (p != null && pb.size.y > Mathf.Max(pb.size.x, pb.size.z)) { prefab = p; break; }
            }
            if (prefab == null) return;
            float segment = 0.5f;
            Bounds pole = PieceBounds(prefab);
            float step = Mathf.Max(segment, pole.size.y);
            // Segments are one pole length apart, and the last one is pulled down to end exactly
            // at to: from 0 to 2.4 with a 2 long pole places bottoms at 0 and 0.4.
            for (float bottom = from; bottom < to - 0.05f; bottom += step)
                AddPart(root, prefab.name, new Vector3(x, 0f, z), Mathf.Min(bottom, to - step), Quaternion.identity);
        }

        /// <summary>
        /// A 4 by 4 open stall: corner poles 2.4 tall under a steep gable roof without end caps,
        /// with table and chest slots.
        /// </summary>
        private static Module BuildStall(string name)
        {
            // Without a measurable steep roof piece no stall is built at all.
            if (Slope("wood_roof_45") == null) return null;
            GameObject root = CreateRoot(name, breakable: false);
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                    AddPole(root, sx * 1.8f, sz * 1.8f, 0f, 2.4f);
            GableRoof(root, 4f, 4f, 2.4f, RoofKind.Gable45, closeGables: false);
            return new Module
            {
                Name = name, Prefab = root, HalfSize = new Vector2(2.2f, 2.2f),
                Slots = { SlotAt("piece_table", Vector3.zero, Quaternion.identity), SlotAt("piece_chest_wood", new Vector3(1.2f, 0f, -1.2f), Quaternion.identity) }
            };
        }

        /// <summary>
        /// Four corner poles 4 high carry a floor piece, half walls on its four sides, a second set
        /// of poles 2 high and a small steep roof on top; the tower has no slots and no beds.
        /// </summary>
        private static Module BuildTower(string name, bool breakable)
        {
            GameObject floor = Prefab("wood_floor");
            if (floor == null) return null;
            GameObject root = CreateRoot(name, breakable);
            foreach (int sx in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
                AddPole(root, sx * 0.9f, sz * 0.9f, 0f, 4f);
            AddPart(root, "wood_floor", Vector3.zero, 4f, Quaternion.identity);

            // The upper level starts on top of the floor piece placed with its bottom at 4.
            float topY = 4f + PieceBounds(floor).size.y;
            GameObject half = Prefab("wood_wall_half");
            if (half != null)
            {
                Quaternion alongX = AlongLong(half, Quaternion.identity, true), alongZ = AlongLong(half, Quaternion.identity, false);
                AddPart(root, half.name, new Vector3(0f, 0f, 1f), topY, alongX);
                AddPart(root, half.name, new Vector3(0f, 0f, -1f), topY, alongX);
                AddPart(root, half.name, new Vector3(1f, 0f, 0f), topY, alongZ);
                AddPart(root, half.name, new Vector3(-1f, 0f, 0f), topY, alongZ);
            }
            foreach (int sx in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
                AddPole(root, sx * 0.9f, sz * 0.9f, topY, topY + 2f);
            GableRoof(root, 2f, 2f, topY + 2f, RoofKind.Gable45, closeGables: false);
            return new Module { Name = name, Prefab = root, HalfSize = new Vector2(1.8f, 1.8f) };
        }

        // Два куска заострённых кольев в ряд — разрушаемый элемент обороны.
        private static Module BuildStakes()
        {
            // Builds two stake pieces side by side along X, centred on the origin, as a breakable
            // wall segment.
            GameObject prefab = Prefab("stake_wall|piece_sharpstakes");
            if (prefab == null) return null;
            GameObject root = CreateRoot(StakesPrefab, breakable: true);
            Quaternion along = AlongLong(prefab, Quaternion.identity, true);
            Bounds sb = PieceBounds(prefab);
            float step = Mathf.Max(0.5f, Mathf.Max(sb.size.x, sb.size.z));
            for (int i = 0; i < 2; i++)
                AddPart(root, prefab.name, new Vector3((i - 0.5f) * step, 0f, 0f), -0.3f, along);
            // CreateRoot with breakable true always adds a Destructible, whose 500 health is
            // lowered here to 300.
            var d = root.GetComponent<Destructible>(); d.m_health = 300f;
            // Length covers both pieces, and HalfSize spans one piece length along X and half the
            // short side across.
            return new Module { Name = StakesPrefab, Prefab = root, Length = step * 2f, HalfSize = new Vector2(step, Mathf.Min(sb.size.x, sb.size.z) / 2f) };
        }

        // Уклоны меряются на копии префаба высоко над миром.
        private static readonly Dictionary<string, SlopeInfo> s_slopes = new Dictionary<string, SlopeInfo>();
        /// <summary>
        /// Fixed point high above the world where ProbeSlope places its measuring copy; heights are
        /// taken relative to it.
        /// </summary>
        private static readonly Vector3 ProbeOrigin = new Vector3(0f, 9000f, 0f);
    }
}
