// Part of the Unity engine stand-in: LayerMask (a fixed table of layer names), colliders, Rigidbody and Physics
// queries. Nothing is simulated: queries are answered from the live colliders (enabled, on active objects) by distance
// to each collider's shape (box, sphere, capsule; a mesh collider's bounds), filtered by layer mask and trigger setting,
// with no check of hidden faces or collision settings. The ground is a flat plane at height 0 unless Physics.GroundHeight
// answers; rays and overlaps meet it only when the mask holds the "terrain" layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // The fixed layer table: Unity's built-in layers and the game's layers that the project names.
        private static readonly string[] s_names = BuildNames();

        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "effect"; n[9] = "character"; n[10] = "piece"; n[11] = "terrain"; n[12] = "item";
            n[13] = "ghost"; n[14] = "character_ghost"; n[15] = "static_solid"; n[16] = "Default_small";
            n[17] = "character_net"; n[18] = "weapon"; n[19] = "blocker"; n[20] = "pathblocker"; n[21] = "viewblock";
            n[22] = "WaterVolume"; n[23] = "piece_nonsolid"; n[24] = "vehicle"; n[25] = "character_noenv";
            n[26] = "ragdoll"; n[27] = "hitbox"; n[28] = "character_trigger"; n[29] = "smoke"; n[30] = "skybox";
            return n;
        }

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        // Every live collider (the queries of Physics walk it).
        internal static readonly List<Collider> s_all = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The world-space box that holds the collider.</summary>
        public Bounds bounds => WorldBounds();

        internal override void OnAttached() => s_all.Add(this);
        internal override void OnRemoved() => s_all.Remove(this);

        internal bool Live => !m_destroyed && enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        /// <summary>The collider's shape in its own space (before position, rotation and scale).</summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);

        internal virtual Bounds WorldBounds()
        {
            Transform t = transform;
            Bounds local = LocalBounds();
            Vector3 c = local.center, e = local.extents;
            Bounds world = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return world;
        }

        /// <summary>The point of the collider nearest to <paramref name="position"/> (the point itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => WorldBounds().ClosestPoint(position);

        public Vector3 ClosestPointOnBounds(Vector3 position) => WorldBounds().ClosestPoint(position);

        /// <summary>Distance along the ray to the collider's surface, or false.</summary>
        internal virtual bool IntersectRay(Ray ray, out float distance, out Vector3 normal)
        {
            Bounds b = WorldBounds();
            normal = -ray.direction;
            if (!b.IntersectRay(ray, out distance)) return false;
            Vector3 p = ray.GetPoint(distance) - b.center, e = b.extents;
            float bx = e.x > 0f ? Math.Abs(p.x) / e.x : 0f, by = e.y > 0f ? Math.Abs(p.y) / e.y : 0f, bz = e.z > 0f ? Math.Abs(p.z) / e.z : 0f;
            if (bx >= by && bx >= bz) normal = new Vector3(Math.Sign(p.x), 0f, 0f);
            else if (by >= bz) normal = new Vector3(0f, Math.Sign(p.y), 0f);
            else normal = new Vector3(0f, 0f, Math.Sign(p.z));
            return true;
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IntersectRay(ray, out float d, out Vector3 n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero; // serialized, so that a copy keeps the box
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBounds() => new Bounds(center, size);

        /// <summary>Exact for a box that is turned and scaled (worked out in the box's own space).</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            Bounds local = LocalBounds();
            return t.TransformPoint(local.ClosestPoint(t.InverseTransformPoint(position)));
        }

        internal override bool IntersectRay(Ray ray, out float distance, out Vector3 normal)
        {
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin);
            Vector3 d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            Bounds local = LocalBounds();
            distance = 0f;
            normal = -ray.direction;
            if (d.sqrMagnitude < 1E-20f) return false;
            float len = d.magnitude;
            if (!local.IntersectRay(new Ray(o, d), out float localDistance)) return false;
            // localDistance is along the unit local direction; one world metre is len local units.
            distance = localDistance / len;
            Vector3 p = o + d / len * localDistance - local.center, e = local.extents;
            float bx = e.x > 0f ? Math.Abs(p.x) / e.x : 0f, by = e.y > 0f ? Math.Abs(p.y) / e.y : 0f, bz = e.z > 0f ? Math.Abs(p.z) / e.z : 0f;
            Vector3 n = bx >= by && bx >= bz ? new Vector3(Math.Sign(p.x), 0f, 0f) : by >= bz ? new Vector3(0f, Math.Sign(p.y), 0f) : new Vector3(0f, 0f, Math.Sign(p.z));
            normal = t.rotation * n;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);

        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }

        internal override bool IntersectRay(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center), oc = ray.origin - c;
            float r = WorldRadius, b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r;
            distance = 0f;
            normal = -ray.direction;
            if (q <= 0f) return true;
            float disc = b * b - q;
            if (disc < 0f || b > 0f) return false;
            distance = -b - (float)Math.Sqrt(disc);
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Math.Max(height, radius * 2f);
            return new Bounds(center, size);
        }

        /// <summary>Nearest point of the capsule: its axis segment grown by the radius (scale taken as its largest part).</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 axis = Vector3.zero;
            axis[direction] = Math.Max(0f, height * 0.5f - radius);
            Vector3 a = t.TransformPoint(center - axis), b = t.TransformPoint(center + axis), ab = b - a;
            float k = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 on = a + ab * k, dir = position - on;
            float r = radius * scale;
            return dir.magnitude <= r ? position : on + dir.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        internal Bounds? m_localBounds;
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => m_localBounds ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one));
    }

    public class TerrainCollider : Collider { }

    /// <summary>Holds velocity and settings; nothing moves it (no simulation).</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }

        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        /// <summary>Ground height at (x, z), or null for "no ground here"; the game's terrain stand-in may set it.
        /// Unset, the ground is the plane y = 0.</summary>
        public static Func<float, float, float?> GroundHeight;

        private static Collider s_groundCollider, s_defaultGround;

        /// <summary>The collider that ray hits on the ground report; the game's terrain stand-in may set it (e.g. to a
        /// Heightmap's collider). Unset, a hidden "Ground" object on the terrain layer (not found by searches).</summary>
        public static Collider GroundCollider
        {
            get
            {
                if (s_groundCollider) return s_groundCollider;
                if (!s_defaultGround)
                {
                    GameObject go = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
                    s_defaultGround = go.AddComponent<TerrainCollider>();
                    GameObject.s_all.Remove(go);
                    Collider.s_all.Remove(s_defaultGround);
                }
                return s_defaultGround;
            }
            set => s_groundCollider = value;
        }

        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(Collider, Collider)> s_ignoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(int, int)> s_ignoredLayers = new HashSet<(int, int)>();

        private static int TerrainLayer => LayerMask.NameToLayer("terrain");

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Collider.s_all.ToArray())
            {
                if (!c.Live || c == s_groundCollider) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        /// <summary>Ground height under (x, z), or null when there is none.</summary>
        public static float? GetGroundHeight(float x, float z) => GroundHeight != null ? GroundHeight(x, z) : 0f;

        private static bool RayGround(Vector3 origin, Vector3 dir, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            int terrain = TerrainLayer;
            if (terrain < 0 || (layerMask & (1 << terrain)) == 0) return false;
            float limit = Math.Min(maxDistance, 1000f);
            float? h0 = GetGroundHeight(origin.x, origin.z);
            if (GroundHeight == null)
            {
                // The flat plane y = 0.
                if (Math.Abs(dir.y) < 1E-08f || origin.y * dir.y > 0f) return false;
                float d = -origin.y / dir.y;
                if (d < 0f || d > limit) return false;
                hit = new RaycastHit { point = origin + dir * d, normal = Vector3.up, distance = d, collider = GroundCollider };
                return true;
            }
            // Walk along the ray (steps of half the height above the ground, 0.5 to 20 m) and refine the crossing by bisection.
            float prevT = 0f;
            float prevDiff = h0.HasValue ? origin.y - h0.Value : 1f;
            if (prevDiff < 0f) return false;
            for (float t = Math.Min(Math.Clamp(prevDiff * 0.5f, 0.5f, 20f), limit); ; t = Math.Min(t + Math.Clamp(prevDiff * 0.5f, 0.5f, 20f), limit))
            {
                Vector3 p = origin + dir * t;
                float? h = GetGroundHeight(p.x, p.z);
                float diff = h.HasValue ? p.y - h.Value : 1f;
                if (h.HasValue && diff <= 0f)
                {
                    float lo = prevT, hi = t;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 m = origin + dir * mid;
                        float? hm = GetGroundHeight(m.x, m.z);
                        if (hm.HasValue && m.y - hm.Value <= 0f) hi = mid; else lo = mid;
                    }
                    Vector3 point = origin + dir * hi;
                    hit = new RaycastHit { point = point, normal = GroundNormal(point.x, point.z), distance = hi, collider = GroundCollider };
                    return true;
                }
                prevT = t;
                prevDiff = diff;
                if (t >= limit) return false;
            }
        }

        private static Vector3 GroundNormal(float x, float z)
        {
            const float e = 0.25f;
            float h = GetGroundHeight(x, z) ?? 0f;
            float hx = GetGroundHeight(x + e, z) ?? h, hz = GetGroundHeight(x, z + e) ?? h;
            return Vector3.Cross(new Vector3(0f, hz - h, e), new Vector3(e, hx - h, 0f)).normalized;
        }

        // ---- Raycasts ----

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, float radius = 0f)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits;
            Vector3 dir = direction.normalized;
            Ray ray = new Ray(origin, dir);
            foreach (Collider c in Candidates(layerMask, q))
            {
                bool hit;
                float d;
                Vector3 n;
                if (radius > 0f)
                {
                    // A sphere cast: the ray against the collider's bounds grown by the radius.
                    Bounds b = c.WorldBounds();
                    b.Expand(radius * 2f);
                    hit = b.IntersectRay(ray, out d);
                    n = -dir;
                }
                else hit = c.IntersectRay(ray, out d, out n);
                if (hit && d <= maxDistance)
                    hits.Add(new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = c });
            }
            if (RayGround(origin - dir * 0f, dir, maxDistance, layerMask, out RaycastHit g))
            {
                if (radius > 0f && g.distance > 0f) { g.distance = Math.Max(0f, g.distance - radius); }
                hits.Add(g);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, radius);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, radius).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, radius), results);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll((point1 + point2) * 0.5f, radius + (point2 - point1).magnitude * 0.5f, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayHits((point1 + point2) * 0.5f, direction, maxDistance, layerMask, queryTriggerInteraction, radius + (point2 - point1).magnitude * 0.5f), results);

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // ---- Overlaps ----

        /// <summary>The colliders that touch, plus the ground's collider when the mask holds the terrain layer and the
        /// shape reaches down to the ground at <paramref name="low"/>.</summary>
        private static List<Collider> Overlap(Func<Collider, bool> touches, int layerMask, QueryTriggerInteraction q, Vector3 low, float radius)
        {
            List<Collider> found = Candidates(layerMask, q).Where(touches).ToList();
            if (GroundUnder(low, radius, layerMask)) found.Add(GroundCollider);
            return found;
        }

        private static bool SphereTouches(Collider c, Vector3 position, float radius) => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius;

        private static bool CapsuleTouches(Collider c, Vector3 p0, Vector3 p1, float radius)
        {
            // Nearest point of the capsule's segment to the collider, found from the collider's centre.
            Vector3 center = c.WorldBounds().center, seg = p1 - p0;
            float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - p0, seg) / seg.sqrMagnitude) : 0f;
            Vector3 on = p0 + seg * t;
            return SphereTouches(c, on, radius);
        }

        private static bool BoxTouches(Collider c, Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return box.Intersects(c.WorldBounds());
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(c => SphereTouches(c, position, radius), layerMask, queryTriggerInteraction, position, radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(c => SphereTouches(c, position, radius), layerMask, queryTriggerInteraction, position, radius), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => SphereTouches(c, position, radius)) || GroundUnder(position, radius, layerMask);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => CapsuleTouches(c, start, end, radius)) || GroundUnder(start, radius, layerMask) || GroundUnder(end, radius, layerMask);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(c => BoxTouches(c, center, halfExtents, Norm(orientation)), layerMask, queryTriggerInteraction, center, halfExtents.magnitude).ToArray();

        private static Quaternion Norm(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        private static bool GroundUnder(Vector3 position, float radius, int layerMask)
        {
            int terrain = TerrainLayer;
            if (terrain < 0 || (layerMask & (1 << terrain)) == 0) return false;
            float? h = GetGroundHeight(position.x, position.z);
            return h.HasValue && position.y - radius <= h.Value;
        }

        private static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- Collision settings (kept, not simulated) ----

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_ignoredPairs.Add((collider1, collider2)); s_ignoredPairs.Add((collider2, collider1)); }
            else { s_ignoredPairs.Remove((collider1, collider2)); s_ignoredPairs.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignoredPairs.Contains((collider1, collider2));

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_ignoredLayers.Contains((layer1, layer2));
        public static void SyncTransforms() { }
    }
}
