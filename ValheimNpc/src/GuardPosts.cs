/*
 * Defines buildable marker pieces for guard posts and patrol route points, and answers queries
 * about placed markers. RegisterPieces runs once the game's prefabs are available. It clones each
 * variant from the first base prefab that exists, strips the base's interaction and fire logic,
 * attaches a GuardMarker, and sets a name and build cost. AddToHammer then appends the clones to
 * the hammer's build list when the settlement module is enabled. The query methods filter the
 * shared Loaded list by horizontal distance and return posts, ordered route points or distinct
 * route numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Столбы-указатели для охранника: посты и точки маршрутов, строятся молотком.
    /// </summary>
    internal static class GuardPosts
    {
        /// <summary>
        /// Name given to one post variant's clone. The other variants use their own names.
        /// </summary>
        internal const string PostPrefab = "vnpc_guard_post";

        internal const string RoutePrefab = "vnpc_guard_route";
        internal const int MaxRoutes = 9;

        /// <summary>
        /// Integer keys made from fixed strings with GetStableHashCode, so the value is the same on
        /// every run.
        /// </summary>
        internal static readonly int RouteKey = "vnpc_route_no".GetStableHashCode();
        internal static readonly int OrderKey = "vnpc_route_order".GetStableHashCode();

        /// <summary>
        /// A buildable variant: the clone name, base prefabs in order of preference, and whether
        /// fire visuals stay on.
        /// </summary>
        private sealed class Variant
        {
            public string Name;
            public string[] Bases;
            public bool Lit;
        }

        /// <summary>
        /// Post variants. Each becomes a separate hammer piece that costs wood or its base's
        /// recipe.
        /// </summary>
        private static readonly Variant[] PostVariants =
        {
            new Variant { Name = "vnpc_guard_post_plain", Bases = new[] { "piece_banner02", "piece_banner03", "piece_banner01" } },
            new Variant { Name = "vnpc_guard_post_wood", Bases = new[] { "piece_groundtorch_wood" }, Lit = true },
            new Variant { Name = "vnpc_guard_post_green", Bases = new[] { "piece_groundtorch_green" }, Lit = true },
            new Variant { Name = "vnpc_guard_post_blue", Bases = new[] { "piece_groundtorch_blue" }, Lit = true },
            new Variant { Name = PostPrefab, Bases = new[] { "piece_dvergr_lantern_pole", "piece_groundtorch" }, Lit = true },
            new Variant { Name = "vnpc_guard_post_iron", Bases = new[] { "piece_groundtorch" }, Lit = true },
        };

        private static readonly Variant[] RouteVariants =
        {
            new Variant { Name = "vnpc_guard_route_plain", Bases = new[] { "piece_groundtorch_wood", "piece_groundtorch" } },
            new Variant { Name = "vnpc_guard_route_wood", Bases = new[] { "piece_groundtorch_wood" }, Lit = true },
            new Variant { Name = "vnpc_guard_route_green", Bases = new[] { "piece_groundtorch_green" }, Lit = true },
            new Variant { Name = RoutePrefab, Bases = new[] { "piece_groundtorch_blue", "piece_groundtorch" }, Lit = true },
            new Variant { Name = "vnpc_guard_route_lantern", Bases = new[] { "piece_dvergr_lantern_pole" }, Lit = true },
            new Variant { Name = "vnpc_guard_route_iron", Bases = new[] { "piece_groundtorch" }, Lit = true },
        };

        // Созданные разновидности; в молоток попадают при включённом модуле «Поселения»
        private static readonly List<GameObject> s_pieces = new();

        /// <summary>Подписан на OnVanillaPrefabsAvailable и отписывается при первом вызове.</summary>
        internal static void RegisterPieces()
        {
            // Unsubscribing first means a later raise of the event does not call this again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            // Cloning happens once. Repeated calls skip it but still try to add the pieces to the
            // hammer.
            if (s_pieces.Count == 0)
            {
                foreach (Variant variant in PostVariants)
                    AddPiece(Make(variant, isPost: true, "$vnpc_guard_post", "$vnpc_guard_post_desc", wood: 5));

                foreach (Variant variant in RouteVariants)
                    AddPiece(Make(variant, isPost: false, "$vnpc_guard_route", "$vnpc_guard_route_desc", wood: 2));
            }

            AddToHammer(ObjectDB.instance);
        }

        private static void AddPiece(GameObject prefab)
        {
            if (prefab != null) s_pieces.Add(prefab);
        }

        private static GameObject Make(Variant variant, bool isPost, string title, string description, int wood)
        {
            // The first base that exists in this game is used. When none exists, the variant is
            // skipped with a warning.
            string baseName = variant.Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
            GameObject wood3 = PrefabManager.Instance.GetPrefab("Wood");
            GameObject bench = PrefabManager.Instance.GetPrefab("piece_workbench");
            // A missing workbench does not stop the clone; wood-cost pieces then simply have no
            // crafting station.
            if (baseName == null || wood3 == null)
            {
                Plugin.Log.LogWarning($"Не нашёл основу для «{variant.Name}» — этого варианта не будет");
                return null;
            }

            Piece basePiece = PrefabManager.Instance.GetPrefab(baseName).GetComponent<Piece>();
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(variant.Name, baseName);
            if (prefab == null || basePiece == null) return null;

            // Торшер с высоким и низким пламенем включен одновременно — берём только высокое
            foreach (Fireplace fireplace in prefab.GetComponentsInChildren<Fireplace>(true))
            {
                // Every flame visual follows Lit. When both high and low flames exist, the low one
                // is then switched off.
                foreach (GameObject visual in new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectHigh, fireplace.m_enabledObjectLow, fireplace.m_fullObject })
                    if (visual != null) visual.SetActive(variant.Lit);

                if (variant.Lit && fireplace.m_enabledObjectLow != null && fireplace.m_enabledObjectHigh != null)
                    fireplace.m_enabledObjectLow.SetActive(false);
                if (fireplace.m_halfObject != null) fireplace.m_halfObject.SetActive(false);
                // The empty-fireplace model shows only on unlit clones.
                if (fireplace.m_emptyObject != null) fireplace.m_emptyObject.SetActive(!variant.Lit);
            }

            // Без огня клону не нужны свет и зоны эффектов
            if (!variant.Lit)
            {
                // Removed immediately so the components are gone before the prefab is registered
                // below.
                foreach (Light existing in prefab.GetComponentsInChildren<Light>(true))
                    UnityEngine.Object.DestroyImmediate(existing);

                foreach (EffectArea effect in prefab.GetComponentsInChildren<EffectArea>(true))
                    UnityEngine.Object.DestroyImmediate(effect);
            }

            // Взаимодействие и логика огня основы клону не нужны
            foreach (MonoBehaviour leftover in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Fireplace is removed even from lit variants, so the flame visuals stay exactly
                // as set above.
                if (leftover is Hoverable || leftover is Interactable || leftover is TextReceiver || leftover is Fireplace)
                    UnityEngine.Object.DestroyImmediate(leftover);
            }

            prefab.AddComponent<GuardMarker>().m_isPost = isPost;

            Piece piece = prefab.GetComponent<Piece>();
            // Lit pieces show the base piece's name in parentheses; unlit ones show the unlit
            // token.
            string placement = variant.Lit ? basePiece.m_name : "$vnpc_marker_unlit";
            piece.m_name = title + " (" + placement + ")";
            piece.m_description = description;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;

            // Lit variants copy the base recipe as recoverable, with each amount at least 1. Unlit
            // variants, or bases without resources, fall back to wood.
            Piece.Requirement[] fromBase = variant.Lit && basePiece.m_resources != null
                ? basePiece.m_resources.Where(r => r != null && r.m_resItem != null)
                    .Select(r => new Piece.Requirement { m_resItem = r.m_resItem, m_amount = Mathf.Max(1, r.m_amount), m_recover = true })
                    .ToArray()
                : Array.Empty<Piece.Requirement>();

            if (fromBase.Length > 0) // стоимость как у основы
            {
                piece.m_craftingStation = basePiece.m_craftingStation;
                piece.m_resources = fromBase;
            }
            else                      // иначе — дерево
            {
                piece.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
                // The wood amount is 5 for posts and 2 for route points, as passed by
                // RegisterPieces.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood3.GetComponent<ItemDrop>(), m_amount = wood, m_recover = true } };
            }

            PrefabManager.Instance.AddPrefab(prefab);

            string cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name}×{r.m_amount}"));
            Plugin.Log.LogInfo($"«{variant.Name}» сделан на основе {baseName}{(variant.Lit ? ", со светом" : ", без огня")}: {cost}");

            return prefab;
        }

        /// <summary>
        /// Добавляет разновидности столбов в список построек молотка, если включён модуль «Поселения».
        /// </summary>
        internal static void AddToHammer(ObjectDB db)
        {
            // Returns without change when there is no ObjectDB or the settlement module is off.
            if (db == null || !VikingModules.Settlement) return;

            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable hammerPieces = hammer?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (hammerPieces == null) return;

            foreach (GameObject prefab in s_pieces)
            {
                // The Contains check keeps repeated calls from adding the same piece twice.
                if (prefab != null && !hammerPieces.m_pieces.Contains(prefab))
                    hammerPieces.m_pieces.Add(prefab);
            }
        }

        internal static IEnumerable<GuardMarker> Near(Vector3 center, float radius)
        {
            // Distance is horizontal only, so height differences are ignored. Null and invalid
            // markers are skipped.
            return Loaded.Where(m => m != null && m.Valid && Utils.DistanceXZ(m.transform.position, center) <= radius);
        }

        internal static GuardMarker PostAt(Vector3 position)
        {
            // Uses full 3D distance under 1 unit and returns the first matching post in Loaded
            // order.
            return Loaded.FirstOrDefault(m => m != null && m.Valid && m.IsPost && Vector3.Distance(m.transform.position, position) < 1f);
        }

        /// <summary>Столбы стоянки в порядке расстояния от центра.</summary>
        internal static List<GuardMarker> Posts(Vector3 center, float radius)
        {
            return Near(center, radius).Where(m => m.IsPost).OrderBy(m => Vector3.Distance(m.transform.position, center)).ToList();
        }

        /// <summary>Маршрут в порядке обхода.</summary>
        internal static List<GuardMarker> Route(Vector3 center, float radius, int route)
        {
            // Sorted by Order. Because OrderBy is stable, points with equal Order keep their
            // Loaded order.
            return Near(center, radius).Where(m => !m.IsPost && m.Route == route).OrderBy(m => m.Order).ToList();
        }

        internal static List<int> Routes(Vector3 center, float radius)
        {
            return Near(center, radius).Where(m => !m.IsPost).Select(m => m.Route).Distinct().OrderBy(r => r).ToList();
        }

        /// <summary>Маршрут — петля, если последняя точка рядом с первой.</summary>
        internal static bool IsLoop(List<Vector3> points)
        {
            // Fewer than three points is never a loop. Example: first (0,0,0) and last (9,20,12)
            // are sqrt(81+144) = 15 apart horizontally, so that route loops.
            return points.Count >= 3 && Utils.DistanceXZ(points[0], points[points.Count - 1]) <= 15f;
        }

        /// <summary>
        /// Shared list read by every query. It may hold null entries, which the queries filter out.
        /// </summary>
        internal static readonly List<GuardMarker> Loaded = new();
    }
}
