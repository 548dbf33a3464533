/*
 * Lets a player mark the house around a stone with a box, then save the pieces inside it as a text
 * template. The box size, its centre offset in the stone's yaw axes, and the target group live in
 * the stone's ZDO. Awake reads them and Store writes them back. ShowFrame builds a line frame with
 * five handles. While a handle is held, Update turns the player's position into stone axes each
 * frame and runs Drag, Clamp and UpdateFrame in that order. AutoFit sizes the box from a cluster
 * of nearby pieces, and Save serialises what is inside it to HouseTemplates.Submit.
 * ArchitectStones builds the prefab and adds it to the hammer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// «Камень зодчего»: ставится у построенного дома, лицом от двери. Зелёная рамка — что сохранится,
    /// синяя стрелка — перед дома (сторона двери, к площади поселения). Дом в рамке сохраняется
    /// шаблоном (HouseTemplates) для новых NPC-поселений и молота схематиков. Окно — ArchitectWindow.
    /// Рамка хранится в ZDO камня, в осях камня: Size — ширина, высота, длина; Center — сдвиг вбок и вперёд.
    /// </summary>
    public sealed class ArchitectStone : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO keys built from stable string hashes. Size and Center are stored as Vector3, For as
        /// an int, and NameKey holds the last name accepted by Save.
        /// </summary>
        internal static readonly int SizeKey = "vnpc_arch_size".GetStableHashCode();
        internal static readonly int CenterKey = "vnpc_arch_center".GetStableHashCode();
        internal static readonly int ForKey = "vnpc_arch_for".GetStableHashCode();
        internal static readonly int NameKey = "vnpc_arch_name".GetStableHashCode();

        /// <summary>
        /// FrameSeconds is how long the frame stays up after ShowFrame when nothing holds it open.
        /// FitGap is the largest pivot-to-pivot distance that AutoFit counts as touching, and
        /// FitMax limits how far its search keeps expanding.
        /// </summary>
        private const float FrameSeconds = 300f;
        private const float FitGap = 3f;
        private const int FitMax = 600;

        /// <summary>Края рамки тянут пешком (шары на уровне глаз), а не из окна.</summary>
        internal static bool WalkMode;

        /// <summary>
        /// Defaults used when the ZDO has no values: a 6×4×6 box centred 4 m behind the stone, so
        /// it spans z −7..−1 and its front edge is 1 m behind the stone.
        /// </summary>
        internal Vector3 Size = new Vector3(6f, 4f, 6f);
        internal Vector2 Center = new Vector2(0f, -4f);
        internal HouseTemplates.For For = HouseTemplates.For.Freeholders;

        private ZNetView m_nview;
        private GameObject m_frame;
        private LineRenderer m_box, m_arrow;
        private readonly List<ArchitectHandle> m_handles = new List<ArchitectHandle>();
        private ArchitectHandle m_dragging;
        private float m_frameUntil;

        /// <summary>
        /// Every ZDO read and write checks this first, because the view can be missing or already
        /// destroyed.
        /// </summary>
        internal bool Valid => m_nview != null && m_nview.IsValid();

        /// <summary>Поворот камня только по вертикали.</summary>
        internal Quaternion Yaw => Quaternion.Euler(0f, transform.eulerAngles.y, 0f);

        /// <summary>Пол рамки относительно камня.</summary>
        internal float Bottom => -0.5f;

        /// <summary>
        /// The middle of the box in world space. Its height is measured from the floor: with Size.y
        /// 4 it is −0.5 + 2 = 1.5 m above the stone.
        /// </summary>
        internal Vector3 WorldCenter => transform.position + Yaw * new Vector3(Center.x, Bottom + Size.y * 0.5f, Center.y);

        /// <summary>
        /// Empty until a Save succeeds, and empty while the view is invalid.
        /// </summary>
        internal string SavedName => Valid ? m_nview.GetZDO().GetString(NameKey, "") : "";

        /// <summary>
        /// Each value falls back to the field default when the ZDO has no entry.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (!Valid) return;
            ZDO zdo = m_nview.GetZDO();
            Size = zdo.GetVec3(SizeKey, Size);
            // Center is a Vector2 (sideways, forward) but is stored as a Vector3 with y = 0,
            // because the ZDO keeps it as a Vec3.
            Vector3 center = zdo.GetVec3(CenterKey, new Vector3(Center.x, 0f, Center.y));
            Center = new Vector2(center.x, center.z);
            // The stored int is clamped to 1..3, so a bad value still casts to an enum member in
            // that range.
            For = (HouseTemplates.For)Mathf.Clamp(zdo.GetInt(ForKey, (int)For), 1, 3);
        }

        private void OnDestroy()
        {
            // Closes a window still bound to this stone so it does not point at a destroyed
            // object.
            ArchitectWindow.CloseFor(this);
            if (m_frame != null) Destroy(m_frame);
        }

        private void Update()
        {
            // Without a frame there is nothing to drag or hide.
            if (m_frame == null) return;
            Player player = Player.m_localPlayer;
            if (m_dragging != null && player != null)
            {
                // The player's position in the stone's yaw axes, the same frame Drag expects.
                Vector3 local = Quaternion.Inverse(Yaw) * (player.transform.position - transform.position);
                if (m_dragging.Which == ArchitectHandle.Side.Top)
                {
                    // Верх — туда, куда смотрит зодчий, на расстоянии до рамки.
                    Vector3 look = player.GetLookDir();
                    // Aim distance is the player's distance to the box centre. Looking up or down
                    // then moves the top edge without the player needing to climb.
                    float reach = Vector3.Distance(player.transform.position, WorldCenter);
                    local.y = (player.GetEyePoint() + look * reach).y - transform.position.y;
                }
                Drag(m_dragging.Which, local, player);
                // Clamp runs before redrawing, so the frame never shows sizes outside the limits.
                Clamp();
                UpdateFrame();
            }
            // The frame stays visible while a drag is active, while the window is open for this
            // stone, or until the ShowFrame timer runs out.
            if (m_dragging == null && !ArchitectWindow.IsOpenFor(this) && Time.time > m_frameUntil) HideFrame();
        }

        /// <summary>Сохраняет рамку в ZDO.</summary>
        internal void Store()
        {
            if (!Valid) return;
            // Claims the ZDO before writing to it.
            m_nview.ClaimOwnership();
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(SizeKey, Size);
            zdo.Set(CenterKey, new Vector3(Center.x, 0f, Center.y));
            zdo.Set(ForKey, (int)For);
        }

        internal void SetFor(HouseTemplates.For who)
        {
            For = who;
            Store();
        }

        internal void Clamp()
        {
            // Width and length are kept in 3..30 m, height in 2..20 m, and the centre within ±15 m
            // of the stone on each axis.
            Size.x = Mathf.Clamp(Size.x, 3f, 30f);
            Size.z = Mathf.Clamp(Size.z, 3f, 30f);
            Size.y = Mathf.Clamp(Size.y, 2f, 20f);
            Center.x = Mathf.Clamp(Center.x, -15f, 15f);
            Center.y = Mathf.Clamp(Center.y, -15f, 15f);
        }

        /// <summary>Переносит край рамки в точку (в осях камня); противоположный край стоит на месте.</summary>
        internal void Drag(ArchitectHandle.Side side, Vector3 local, Player player)
        {
            // Derives the four edges from centre and size, moves only the chosen edge, then
            // rebuilds size and centre from the edges.
            float left = Center.x - Size.x * 0.5f, right = Center.x + Size.x * 0.5f;
            float back = Center.y - Size.z * 0.5f, front = Center.y + Size.z * 0.5f;
            switch (side)
            {
                // Each side edge stays at least 3 m from the opposite edge. Example: with left −3
                // and right 3, dragging left to x 2 gives left = min(2, 0) = 0, so size 3 and
                // centre 1.5.
                case ArchitectHandle.Side.Left: left = Mathf.Min(local.x, right - 3f); break;
                case ArchitectHandle.Side.Right: right = Mathf.Max(local.x, left + 3f); break;
                case ArchitectHandle.Side.Back: back = Mathf.Min(local.z, front - 3f); break;
                case ArchitectHandle.Side.Front: front = Mathf.Max(local.z, back + 3f); break;
                // Only Top reaches this case. Height becomes local.y minus the floor, so y 3.5
                // gives Size.y 4. Its lower limit comes only from the later Clamp.
                default: Size.y = local.y - Bottom; return;
            }
            Size.x = right - left;
            Size.z = front - back;
            Center = new Vector2((left + right) * 0.5f, (back + front) * 0.5f);
        }

        // ---- перетаскивание за шары ----

        internal bool IsDragging(ArchitectHandle handle) => handle != null && m_dragging == handle;

        /// <summary>
        /// Only records the handle. Update moves the edge each frame from then on.
        /// </summary>
        internal void StartDrag(ArchitectHandle handle)
        {
            m_dragging = handle;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$vnpc_architect_dragging");
        }

        internal void StopDrag()
        {
            m_dragging = null;
            // The box is written to the ZDO only when the drag ends, not on every frame.
            Store();
        }

        // ---- рамка ----

        internal void ShowFrame()
        {
            // Each call restarts the timer. The frame objects are built only the first time.
            m_frameUntil = Time.time + FrameSeconds;
            if (m_frame == null)
            {
                m_frame = new GameObject("vnpc_architect_frame");
                m_frame.transform.SetParent(transform, false);
                Shader shader = Shader.Find("Sprites/Default");
                // If the shader is missing, the material stays null and Line keeps the renderer's
                // default material.
                Material material = shader != null ? new Material(shader) : null;
                m_box = Line("box", new Color(0.35f, 1f, 0.45f, 0.9f), material, 0.06f);
                m_arrow = Line("front", new Color(0.3f, 0.55f, 1f, 0.95f), material, 0.12f);
                m_handles.Clear();
                // Creates one handle per side in this fixed order. All handles are parented under
                // the frame, so destroying the frame removes them too.
                foreach (ArchitectHandle.Side side in new[] { ArchitectHandle.Side.Left, ArchitectHandle.Side.Right,
                             ArchitectHandle.Side.Back, ArchitectHandle.Side.Front, ArchitectHandle.Side.Top })
                    m_handles.Add(ArchitectHandle.Create(this, side, m_frame.transform));
            }
            UpdateFrame();
        }

        private LineRenderer Line(string name, Color color, Material material, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(m_frame.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            // Positions are world points from UpdateFrame, so the child's own transform has no
            // effect on where the lines are drawn.
            line.useWorldSpace = true;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (material != null) line.material = material;
            line.startColor = line.endColor = color;
            return line;
        }

        private void HideFrame()
        {
            if (m_frame != null) Destroy(m_frame);
            m_frame = null;
            m_handles.Clear();
            // Clearing the drag stops Update from moving an edge after the frame is gone.
            m_dragging = null;
        }

        /// <summary>Перерисовывает рамку, стрелку и шары по текущим размерам.</summary>
        internal void UpdateFrame()
        {
            if (m_frame == null) return;
            float x0 = Center.x - Size.x * 0.5f, x1 = Center.x + Size.x * 0.5f;
            float z0 = Center.y - Size.z * 0.5f, z1 = Center.y + Size.z * 0.5f;
            // The floor is fixed at Bottom and the top is the floor plus the height.
            float y0 = Bottom, y1 = Bottom + Size.y;
            Vector3 W(float x, float y, float z) => transform.position + Yaw * new Vector3(x, y, z);
            // Низ, стойка, верх, и остальные стойки — одной линией.
            Vector3[] box =
            {
                W(x0, y0, z0), W(x1, y0, z0), W(x1, y0, z1), W(x0, y0, z1), W(x0, y0, z0),
                W(x0, y1, z0), W(x1, y1, z0), W(x1, y1, z1), W(x0, y1, z1), W(x0, y1, z0),
                W(x0, y1, z1), W(x0, y0, z1), W(x1, y0, z1), W(x1, y1, z1), W(x1, y1, z0), W(x1, y0, z0)
            };
            // The 16 points draw the whole box as one strip: the bottom loop, up a post, the top
            // loop, then the remaining posts walked down and up.
            m_box.positionCount = box.Length;
            m_box.SetPositions(box);
            float mid = Center.x;
            // The arrow starts at the middle of the front edge, 0.3 m above the floor, and runs 2
            // m forward. Its two barbs sit 0.6 m to each side and 0.7 m back from the tip.
            Vector3[] arrow = { W(mid, y0 + 0.3f, z1), W(mid, y0 + 0.3f, z1 + 2f), W(mid - 0.6f, y0 + 0.3f, z1 + 1.3f), W(mid, y0 + 0.3f, z1 + 2f), W(mid + 0.6f, y0 + 0.3f, z1 + 1.3f) };
            m_arrow.positionCount = arrow.Length;
            m_arrow.SetPositions(arrow);
            foreach (ArchitectHandle handle in m_handles)
                if (handle != null) handle.Place();
        }

        // ---- что в рамке ----

        /// <summary>Постройки, которые в шаблон не входят: сам мод, охранный камень, порталы, корабли.</summary>
        internal static bool Skip(GameObject prefab)
        {
            // A null prefab counts as skipped. Mod prefabs are matched by their "vnpc_" name
            // prefix, the rest by component type.
            if (prefab == null) return true;
            return Utils.GetPrefabName(prefab).StartsWith("vnpc_") || prefab.GetComponent<ArchitectStone>() != null
                || prefab.GetComponent<PrivateArea>() != null || prefab.GetComponent<TeleportWorld>() != null
                || prefab.GetComponent<Ship>() != null;
        }

        /// <summary>«Живые» постройки — остаются рабочими в поселении: кровати, двери, сундуки, огонь, верстаки.</summary>
        internal static bool IsLive(GameObject go)
        {
            return go != null && (go.GetComponent<Bed>() != null || go.GetComponent<Door>() != null
                || go.GetComponent<Container>() != null || go.GetComponent<Fireplace>() != null
                || go.GetComponent<CraftingStation>() != null);
        }

        private static int PieceMask => LayerMask.GetMask("piece", "piece_nonsolid");

        /// <summary>
        /// Colliders often sit on child objects, so each is mapped to its parent Piece. Distinct
        /// removes pieces that have several colliders, and the stone itself is excluded.
        /// </summary>
        private List<Piece> PiecesNear(Vector3 center, float radius)
        {
            return Physics.OverlapSphere(center, radius, PieceMask)
                .Select(c => c.GetComponentInParent<Piece>())
                .Where(p => p != null && p.gameObject != gameObject && !Skip(p.gameObject))
                .Distinct().ToList();
        }

        private Vector3 Local(Vector3 world) => Quaternion.Inverse(Yaw) * (world - transform.position);

        /// <summary>
        /// Uses the piece pivot only, so a piece whose pivot is inside counts even if part of it
        /// sticks out. The floor check allows 0.1 m below the floor.
        /// </summary>
        private bool Inside(Vector3 world)
        {
            Vector3 local = Local(world);
            return Mathf.Abs(local.x - Center.x) <= Size.x * 0.5f && Mathf.Abs(local.z - Center.y) <= Size.z * 0.5f
                && local.y >= Bottom - 0.1f && local.y <= Bottom + Size.y;
        }

        private List<Piece> PiecesInside()
        {
            // The sphere radius is half the box diagonal plus 1 m, so it reaches the corners. For
            // 6×4×6 that is √88 / 2 + 1 ≈ 5.7 m. Inside then trims the sphere back to the box.
            float reach = new Vector3(Size.x, Size.y, Size.z).magnitude * 0.5f + 1f;
            return PiecesNear(WorldCenter, reach).Where(p => Inside(p.transform.position)).ToList();
        }

        /// <summary>Сколько в рамке частей, «живых» построек и кроватей.</summary>
        internal (int pieces, int live, int beds) Count()
        {
            List<Piece> inside = PiecesInside();
            return (inside.Count, inside.Count(p => IsLive(p.gameObject)), inside.Count(p => p.GetComponent<Bed>() != null));
        }

        /// <summary>Рамка по дому рядом: ближайшая к камню постройка и всё, что к ней примыкает.</summary>
        internal bool AutoFit()
        {
            // Candidates come from 30 m around the stone. The nearest one must be within 8 m, or
            // the method returns false and leaves the box unchanged.
            List<Piece> near = PiecesNear(transform.position, 30f);
            Piece first = near.OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            if (first == null || Vector3.Distance(first.transform.position, transform.position) > 8f) return false;
            HashSet<Piece> house = new HashSet<Piece> { first };
            Queue<Piece> queue = new Queue<Piece>();
            queue.Enqueue(first);
            // Breadth-first grouping: any candidate within FitGap of a piece already in the house
            // joins it. New pieces stop being dequeued once the house has FitMax members.
            while (queue.Count > 0 && house.Count < FitMax)
            {
                Piece at = queue.Dequeue();
                foreach (Piece next in near)
                    if (!house.Contains(next) && Vector3.Distance(next.transform.position, at.transform.position) <= FitGap)
                    {
                        house.Add(next);
                        queue.Enqueue(next);
                    }
            }
            // The box is fitted in stone axes with 1 m margin on each side and 1.5 m above the
            // highest pivot. Example: x pivots from −2 to 4 give x0 −3 and x1 5, so Size.x is 8
            // and Center.x is 1.
            List<Vector3> points = house.Select(p => Local(p.transform.position)).ToList();
            float x0 = points.Min(p => p.x) - 1f, x1 = points.Max(p => p.x) + 1f;
            float z0 = points.Min(p => p.z) - 1f, z1 = points.Max(p => p.z) + 1f;
            Size = new Vector3(x1 - x0, points.Max(p => p.y) + 1.5f - Bottom, z1 - z0);
            Center = new Vector2((x0 + x1) * 0.5f, (z0 + z1) * 0.5f);
            // Clamp can shrink the fitted box, so a large house may still stick out of it.
            Clamp();
            Store();
            UpdateFrame();
            Plugin.Log.LogInfo($"Камень зодчего: дом найден — частей {house.Count}, рамка {Size.x:0.#}×{Size.z:0.#}×{Size.y:0.#}");
            return true;
        }

        /// <summary>
        /// Invariant culture with up to 3 decimals, so decimal commas never clash with the '|'
        /// separators in the template text.
        /// </summary>
        private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Сохраняет дом в рамке шаблоном под именем; what — что сказать игроку.</summary>
        internal bool Save(string name, out string what)
        {
            // '|' separates fields in the text, so it is replaced in the name. The name is checked
            // only after trimming.
            name = (name ?? "").Replace("|", "/").Trim();
            if (name.Length == 0)
            {
                what = "$vnpc_architect_need_name";
                return false;
            }
            List<Piece> inside = PiecesInside();
            if (inside.Count == 0)
            {
                what = "$vnpc_architect_empty";
                return false;
            }
            List<Piece> live = inside.Where(p => IsLive(p.gameObject)).ToList();
            // Limits apply separately: non-live pieces against MaxStatic, live ones against
            // MaxLive.
            if (inside.Count - live.Count > HouseTemplates.MaxStatic || live.Count > HouseTemplates.MaxLive)
            {
                what = "$vnpc_architect_too_big";
                return false;
            }
            int beds = live.Count(p => p.GetComponent<Bed>() != null);

            // Части — от середины рамки на уровне пола, в осях камня (перед дома — вперёд по Z).
            Vector3 origin = transform.position + Yaw * new Vector3(Center.x, Bottom, Center.y);
            StringBuilder sb = new StringBuilder();
            // Header line: marker, name, group as an int, half width, half length, and bed count.
            sb.Append("VFH1|").Append(name).Append('|').Append((int)For).Append('|')
              .Append(F(Size.x * 0.5f)).Append('|').Append(F(Size.z * 0.5f)).Append('|').Append(beds).Append('\n');
            foreach (Piece piece in inside)
            {
                // Each piece line holds L or S, the prefab name, its position and its Euler
                // angles, all in stone axes. A piece 2 m in front of the floor centre gets z = 2.
                Vector3 position = Quaternion.Inverse(Yaw) * (piece.transform.position - origin);
                Vector3 euler = (Quaternion.Inverse(Yaw) * piece.transform.rotation).eulerAngles;
                sb.Append(IsLive(piece.gameObject) ? 'L' : 'S').Append('|').Append(Utils.GetPrefabName(piece.gameObject)).Append('|')
                  .Append(F(position.x)).Append('|').Append(F(position.y)).Append('|').Append(F(position.z)).Append('|')
                  .Append(F(euler.x)).Append('|').Append(F(euler.y)).Append('|').Append(F(euler.z)).Append('\n');
            }
            HouseTemplates.Submit(sb.ToString(), out string saved);
            // A null saved name from Submit means the template was rejected, and that is reported
            // as too big.
            if (saved == null)
            {
                what = "$vnpc_architect_too_big";
                return false;
            }
            m_nview.ClaimOwnership();
            // The name and the current box are written only after Submit accepts the template.
            m_nview.GetZDO().Set(NameKey, name);
            Store();
            // Adds a warning when the house has no bed.
            what = "$vnpc_architect_saved: " + saved + (beds == 0 ? "\n$vnpc_architect_no_bed ($vnpc_architect_no_bed_bp)" : "");
            Plugin.Log.LogInfo($"Камень зодчего: дом «{saved}» сохранён — частей {inside.Count}, построек {live.Count}, кроватей {beds}");
            return true;
        }

        // ---- Hoverable / Interactable ----

        public string GetHoverName() => "$vnpc_architect";

        public string GetHoverText()
        {
            string text = "$vnpc_architect";
            // Adds the last saved template name, if any, before localising the whole string.
            if (SavedName.Length > 0) text += " «" + SavedName + "»";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $vnpc_architect_open\n$vnpc_architect_hint";
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, an invalid view, a non-player user, or no access under a ward all
            // refuse the use.
            if (hold || !Valid || !(user is Player) || !PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
            // Switches back from walking mode and drops any drag before the window opens.
            WalkMode = false;
            m_dragging = null;
            ArchitectWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>Префаб «Камня зодчего» и его место в молоте (с частью «Фракции»).</summary>
    internal static class ArchitectStones
    {
        internal const string PrefabName = "vnpc_architect";
        /// <summary>
        /// Tried in this order. The first base that exists in PrefabManager is the one cloned.
        /// </summary>
        private static readonly string[] BasePrefabs = { "guard_stone", "piece_workbench" };
        private static GameObject s_prefab;

        private static void Create()
        {
            string baseName = BasePrefabs.FirstOrDefault(name => PrefabManager.Instance.GetPrefab(name) != null);
            GameObject stone = PrefabManager.Instance.GetPrefab("Stone");
            // Without a base or the Stone item nothing is built, and s_prefab stays null so
            // AddToHammer tries again later.
            if (baseName == null || stone == null)
            {
                Plugin.Log.LogWarning("Не нашёл основу или камень для «Камня зодчего»");
                return;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);
            // Removes every hover, interact and text component from the clone, including inactive
            // children, so only ArchitectStone answers the player.
            foreach (MonoBehaviour mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb is Hoverable || mb is Interactable || mb is TextReceiver)
                    Object.DestroyImmediate(mb);
            prefab.AddComponent<ArchitectStone>();
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "$vnpc_architect";
            piece.m_description = "$vnpc_architect_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            piece.m_craftingStation = null;
            // Costs 5 Stone, all of it returned when the piece is removed.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 5, m_recover = true } };
            PrefabManager.Instance.AddPrefab(prefab);
            s_prefab = prefab;
            Plugin.Log.LogInfo("«Камень зодчего» сделан на основе " + baseName);
        }

        internal static void AddToHammer(ObjectDB db)
        {
            // Only added when the Factions module is on.
            if (db == null || !VikingModules.Factions) return;
            if (s_prefab == null) Create();
            PieceTable hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // The Contains check stops repeated calls from adding the piece twice.
            if (s_prefab != null && hammer != null && !hammer.m_pieces.Contains(s_prefab)) hammer.m_pieces.Add(s_prefab);
        }
    }
}
