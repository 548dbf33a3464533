/*
 * Defines a buildable boundary piece and decides whether a point is permitted by the markers
 * around it. RegisterPiece clones a vanilla pole or sign into a marker prefab and adds it to the
 * Hammer's build table. Each spawned FieldMarker with a valid network view registers itself in the
 * static Loaded list. Allows checks that list: a point within 60 m of any marker is permitted only
 * inside some marker's radius. Players cycle that radius by interacting, and it is stored in the
 * marker's ZDO.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// «Межа поля»: ставится в землю, клик меняет радиус. Если рядом есть межи,
    /// викинги работают только внутри их радиуса.
    /// </summary>
    internal static class FieldMarkers
    {
        internal const string PrefabName = "vnpc_field_marker";
        /// <summary>
        /// Key for the radius in each marker's ZDO, so the chosen value travels with the networked
        /// object.
        /// </summary>
        internal static readonly int RadiusKey = "vnpc_field_radius".GetStableHashCode();
        /// <summary>
        /// Cycle order used by Interact. A marker reports DefaultRadius 8 until its first change.
        /// </summary>
        internal static readonly int[] Radii = { 5, 8, 12, 16, 24 };
        internal const int DefaultRadius = 8;

        /// <summary>
        /// Candidate vanilla prefabs to clone, tried in order; the first one that exists is used.
        /// </summary>
        private static readonly string[] Bases = { "wood_pole", "wood_pole2", "sign" };
        /// <summary>
        /// Markers currently awake with a valid view. Awake adds them and OnDestroy removes them.
        /// </summary>
        internal static readonly List<FieldMarker> Loaded = new List<FieldMarker>();
        /// <summary>
        /// Horizontal distance in metres within which a marker restricts a point; beyond it the
        /// marker is ignored.
        /// </summary>
        private const float Influence = 60f;
        private static GameObject s_prefab;

        /// <summary>Создать межу из ванильного префаба и добавить её в молот.</summary>
        internal static void RegisterPiece()
        {
            // The handler unsubscribes itself so the event triggers it once. A later call with the
            // prefab already built only re-adds it to the hammer.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            if (s_prefab != null)
            {
                AddToHammer(ObjectDB.instance);
                return;
            }
            string baseName = Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
            GameObject wood = PrefabManager.Instance.GetPrefab("Wood");
            if (baseName == null || wood == null)
            {
                Plugin.Log.LogWarning("Не удалось создать межу поля");
                return;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);
            if (prefab == null) return;

            // убрать подсказки и взаимодействия базового префаба
            foreach (var component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                if (component is Hoverable || component is Interactable || component is TextReceiver)
                    Object.DestroyImmediate(component);

            prefab.AddComponent<FieldMarker>();
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "$vnpc_field_marker";
            piece.m_description = "$vnpc_field_marker_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            // Costs 2 Wood, refunded when the piece is deconstructed.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };

            PrefabManager.Instance.AddPrefab(prefab);
            s_prefab = prefab;
            Plugin.Log.LogInfo("«Межа поля» сделана на основе " + baseName);
            AddToHammer(ObjectDB.instance);
        }

        internal static void AddToHammer(ObjectDB db)
        {
            // Does nothing until the prefab exists or while the Settlement module is off. The
            // Contains check keeps repeated calls from adding duplicates.
            if (s_prefab == null || db == null || !VikingModules.Settlement) return;
            var pieceTable = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (pieceTable != null && !pieceTable.m_pieces.Contains(s_prefab)) pieceTable.m_pieces.Add(s_prefab);
        }

        /// <summary>Можно ли работать в точке: внутри радиуса межи или дальше 60 м от всех меж.</summary>
        internal static bool Allows(Vector3 point)
        {
            bool anyWithinInfluence = false;
            foreach (FieldMarker marker in Loaded)
            {
                if (marker == null || !marker.IsValid) continue;
                // Only XZ distance counts, so height differences are ignored.
                float distance = Utils.DistanceXZ(marker.transform.position, point);
                if (distance > Influence) continue;
                anyWithinInfluence = true;
                // Returns on the first marker covering the point. Example: a single marker with
                // radius 8 forbids a point 30 m away and allows one 6 m away. With no marker
                // within 60 m, every point is allowed.
                if (distance <= marker.Radius) return true;
            }
            return !anyWithinInfluence;
        }
    }

    /// <summary>Колышек границы: клик меняет радиус 5-8-12-16-24 м.</summary>
    public sealed class FieldMarker : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView m_view;

        private void Awake()
        {
            m_view = GetComponent<ZNetView>();
            if (IsValid) FieldMarkers.Loaded.Add(this);
        }

        private void OnDestroy()
        {
            FieldMarkers.Loaded.Remove(this);
        }

        internal bool IsValid => m_view != null && m_view.IsValid();
        /// <summary>
        /// Falls back to DefaultRadius when the view is invalid or the ZDO holds no value yet.
        /// </summary>
        internal int Radius => IsValid ? m_view.GetZDO().GetInt(FieldMarkers.RadiusKey, FieldMarkers.DefaultRadius) : FieldMarkers.DefaultRadius;

        public string GetHoverName() => "$vnpc_field_marker";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!IsValid) return "";
            return Localization.instance.Localize(
                $"<color=#ffd070>$vnpc_field_marker</color>: $vnpc_field_radius {Radius} $vnpc_m" +
                "\n[<color=yellow><b>$KEY_Use</b></color>] $vnpc_field_change" +
                "\n<size=80%>$vnpc_field_hint</size>");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press by a player counts; holding the key or a non-player user does
            // nothing.
            if (hold || !(user is Player player) || !IsValid) return false;
            // Without ward access the press is consumed (returns true) but the radius stays the
            // same.
            if (!PrivateArea.CheckAccess(transform.position)) return true;
            // A stored value missing from Radii gives index -1 and restarts at 5; 24 also wraps
            // back to 5.
            int i = System.Array.IndexOf(FieldMarkers.Radii, Radius);
            int next = FieldMarkers.Radii[(i + 1) % FieldMarkers.Radii.Length];
            // Ownership is claimed before the write, so this client updates the ZDO.
            m_view.ClaimOwnership();
            m_view.GetZDO().Set(FieldMarkers.RadiusKey, next);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize($"$vnpc_field_radius {next} $vnpc_m"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
