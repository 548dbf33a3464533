/*
 * Adds a buildable sign that chests can be linked to, and lets players manage those links in the
 * world. A chest's ZDO holds the sign's world position plus a flag, and a chest counts as linked
 * when that stored position is within 0.25 m of a sign. ChestSigns registers the cloned piece,
 * finds linked chests, draws rule icons on both sign faces and opens the rules dialog. ChestSign
 * is the component on each placed sign: it redraws its icons once a second and writes mode and
 * jobs to its own ZDO. ChestSignAssignment keeps one static session (sign plus player), and a
 * Harmony prefix on Player.Interact sends use presses to HandleUse while that session runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    internal static class ChestSigns
    {
        internal const string PrefabName = "vnpc_chest_sign";
        /// <summary>
        /// Radius in metres used both to gather linked chests and to place assignment markers.
        /// </summary>
        internal const float Range = 20f;
        /// <summary>
        /// Chest-side ZDO keys: LinkPosKey stores the sign position and LinkSetKey marks the link
        /// as present, so a chest whose flag is false is unlinked whatever position it holds.
        /// </summary>
        internal static readonly int LinkPosKey = "vnpc_csign_pos".GetStableHashCode();
        internal static readonly int LinkSetKey = "vnpc_csign_set".GetStableHashCode();
        /// <summary>
        /// Non-null once the clone has been built, which lets a repeat RegisterPiece call skip
        /// straight to adding it to the Hammer.
        /// </summary>
        private static GameObject s_prefab;
        private static int s_mask;
        /// <summary>
        /// At most 6 × 3 = 18 icons are drawn per face; extra sprites are dropped.
        /// </summary>
        private const int IconsPerRow = 6;
        private const int MaxIconRows = 3;
        /// <summary>
        /// Zero means the mask has not been computed yet; the first read fills and caches it.
        /// </summary>
        private static int Mask => s_mask == 0 ? (s_mask = LayerMask.GetMask("piece", "piece_nonsolid")) : s_mask;

        internal static void RegisterPiece()
        {
            // Unsubscribes itself first, so the event triggers this registration only once per
            // subscription.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            if (s_prefab != null) { AddToHammer(ObjectDB.instance); return; }
            GameObject sign = PrefabManager.Instance.GetPrefab("sign");
            GameObject wood = PrefabManager.Instance.GetPrefab("Wood");
            // With either vanilla prefab missing, s_prefab stays null and AddToHammer then does
            // nothing.
            if (sign == null || wood == null) { Plugin.Log.LogWarning("Не удалось создать табличку сундуков"); return; }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "sign");
            // от выставленной таблички берём только модель — без таблички/hover/описания
            foreach (MonoBehaviour component in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Removes the vanilla sign's hover, interact and text-input behaviour so it cannot
                // compete with the ChestSign component added next.
                if (component is Hoverable || component is Interactable || component is TextReceiver)
                    UnityEngine.Object.DestroyImmediate(component);
            }
            clone.AddComponent<ChestSign>();
            Piece piece = clone.GetComponent<Piece>();
            piece.m_name = "$vnpc_chest_sign";
            piece.m_description = "$vnpc_chest_sign_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            // Costs 2 wood, refunded when the piece is deconstructed.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };
            PrefabManager.Instance.AddPrefab(clone);
            s_prefab = clone;
            AddToHammer(ObjectDB.instance);
        }

        internal static void AddToHammer(ObjectDB db)
        {
            // Requires the prefab, the ObjectDB and the Settlement module; the Contains check
            // keeps repeated calls from adding duplicates.
            if (s_prefab == null || db == null || !VikingModules.Settlement) return;
            PieceTable table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table != null && !table.m_pieces.Contains(s_prefab)) table.m_pieces.Add(s_prefab);
        }

        /// <summary>
        /// A sign rebuilt on the same spot matches again, while one placed 0.3 m away does not,
        /// because the distance must stay under 0.25 m.
        /// </summary>
        internal static bool IsLinked(ZDO chest, Vector3 signPosition) =>
            chest != null && chest.GetBool(LinkSetKey, false) &&
            Vector3.Distance(chest.GetVec3(LinkPosKey, Vector3.zero), signPosition) < 0.25f;

        // стоит ли сундук на привязанной табличке (ищем ChestSign на этой позиции)
        internal static ChestSign SignOf(Container chest)
        {
            // Reads the stored position and probes a 0.4 m sphere on piece layers there, returning
            // null when the chest has no link or no valid sign stands within 0.25 m of that point.
            ZDO chestZdo = chest != null ? chest.GetComponent<ZNetView>()?.GetZDO() : null;
            if (chestZdo == null || !chestZdo.GetBool(LinkSetKey, false)) return null;
            Vector3 pos = chestZdo.GetVec3(LinkPosKey, Vector3.zero);
            return Physics.OverlapSphere(pos, 0.4f, Mask, QueryTriggerInteraction.Ignore)
                .Select(collider => collider.GetComponentInParent<ChestSign>())
                .FirstOrDefault(sign => sign != null && sign.IsValid && Vector3.Distance(sign.transform.position, pos) < 0.25f);
        }

        // сундуки, привязанные к этой табличке (в радиусе 20 м)
        internal static IEnumerable<Container> LinkedChests(ChestSign sign)
        {
            if (sign == null || !sign.IsValid) return Enumerable.Empty<Container>();
            // Lazy query: every enumeration runs a fresh area scan, and containers without a Piece
            // are excluded.
            return AreaScan.Components<Container>(sign.transform.position, Range, Mask, QueryTriggerInteraction.Ignore)
                .Where(chest => chest != null && chest.GetComponent<Piece>() != null &&
                    IsLinked(chest.GetComponent<ZNetView>()?.GetZDO(), sign.transform.position));
        }

        /// <summary>
        /// Only built containers qualify; carts, ships, blueprint sites and dining tables are
        /// refused.
        /// </summary>
        internal static bool CanLink(Container chest) =>
            chest != null && chest.GetComponent<Piece>() != null &&
            chest.GetComponentInParent<Vagon>() == null && chest.GetComponentInParent<Ship>() == null &&
            !Blueprints.IsSite(chest) && !DiningTables.IsTable(chest);

        // значок сундука: роль (монетка), выключен (!) или профессии; иначе иконка табличек
        internal static List<Sprite> RuleIcons(ZDO zdo, string fallback)
        {
            // Treasury shows Coins, DoNotTouch shows Rested, and Jobs shows one icon per job
            // ordered by enum value with missing icons dropped, falling back when none remain.
            switch (ChestTags.ModeOf(zdo))
            {
                case ChestTags.Mode.Treasury: return new List<Sprite> { VikingUi.Icon("Coins") };
                case ChestTags.Mode.DoNotTouch: return new List<Sprite> { VikingUi.Icon("Rested") };
                case ChestTags.Mode.Jobs:
                    List<Sprite> icons = ChestTags.JobsOf(zdo).OrderBy(job => (int)job)
                        .Select(VikingUi.JobIcon).Where(icon => icon != null).ToList();
                    return icons.Count > 0 ? icons : new List<Sprite> { VikingUi.Icon(fallback) };
                default: return new List<Sprite> { VikingUi.Icon(fallback) };
            }
        }

        // у таблички нет UI: значки рисуем в памяти и заполняем её поверхности
        internal static SignIconSize[] MakeIconFaces(GameObject root)
        {
            // The writable area is taken from the first component whose type name starts with
            // TextMeshPro; without one an empty array is returned, and ChestSign keeps it, so
            // faces are not looked for again.
            RectTransform template = root.GetComponentsInChildren<Component>(true)
                .FirstOrDefault(component => component != null && component.GetType().Name.StartsWith("TextMeshPro"))
                ?.transform as RectTransform;
            if (template == null) return Array.Empty<SignIconSize>();
            Vector3[] corners = new Vector3[4];
            template.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so corners
            // 0→3 give the width, 0→1 the height, and the 0–2 diagonal midpoint the centre.
            float width = Vector3.Distance(corners[0], corners[3]), height = Vector3.Distance(corners[0], corners[1]);
            Vector3 center = (corners[0] + corners[2]) * 0.5f;
            List<SignIconSize> faces = new List<SignIconSize>();
            // Two faces sit 2 cm in front of and behind the text area; the one at +1 is turned
            // 180° about Y so icons read correctly from both sides.
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject face = new GameObject("vnpc_sign_icons");
                face.transform.SetParent(root.transform, true);
                face.transform.position = center + template.forward * (0.02f * side);
                face.transform.rotation = template.rotation * (side > 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity);
                Vector3 scale = root.transform.lossyScale;
                // Cancels the sign's world scale so icon sizes stay in world units; the 0.01 floor
                // avoids dividing by zero.
                face.transform.localScale = new Vector3(1f / Mathf.Max(0.01f, scale.x), 1f / Mathf.Max(0.01f, scale.y), 1f / Mathf.Max(0.01f, scale.z));
                SignIconSize size = face.AddComponent<SignIconSize>();
                size.Width = width; size.Height = height;
                faces.Add(size);
            }
            return faces.ToArray();
        }

        internal static void SetIcons(SignIconSize[] boards, List<Sprite> sprites)
        {
            foreach (SignIconSize board in boards)
            {
                if (board == null) continue;
                // Sprite instance ids (0 for null) form a signature, so a face is rebuilt only
                // when the sprite list changes.
                string signature = string.Join(",", sprites.Select(s => s != null ? s.GetInstanceID() : 0));
                if (board.Signature == signature) continue;
                board.Signature = signature;
                foreach (Transform child in board.transform.Cast<Transform>().ToList()) UnityEngine.Object.Destroy(child.gameObject);
                int total = Mathf.Min(sprites.Count, IconsPerRow * MaxIconRows);
                if (total == 0) continue;
                // For 8 sprites: total 8, perRow 6, rows 2; on a 0.3 × 0.3 face spacing =
                // min(0.05, 0.15) = 0.05 and each icon spans 0.045.
                int perRow = Mathf.Min(total, IconsPerRow), rows = Mathf.CeilToInt(total / (float)IconsPerRow);
                float spacing = Mathf.Min(board.Width / perRow, board.Height / rows), scale = spacing * 0.9f;
                for (int i = 0; i < total; i++)
                {
                    int row = i / IconsPerRow, rowCount = Mathf.Min(IconsPerRow, total - row * IconsPerRow);
                    // Each row is centred on its own count: in that 8-sprite case row 1 holds 2
                    // icons at x = −0.5 and +0.5 spacing, and rows 0 and 1 sit at y = +0.5 and
                    // −0.5 spacing.
                    float x = (i % IconsPerRow - (rowCount - 1) * 0.5f) * spacing, y = ((rows - 1) * 0.5f - row) * spacing;
                    Sprite sprite = sprites[i];
                    // A null sprite keeps its slot in the grid but draws nothing.
                    if (sprite == null) continue;
                    GameObject icon = new GameObject("vnpc_sign_icon");
                    icon.transform.SetParent(board.transform, false);
                    icon.transform.localPosition = new Vector3(x, y, 0f);
                    icon.transform.localRotation = Quaternion.identity;
                    float size = Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
                    // Scales the sprite so its larger bound equals 90% of the spacing; a zero-size
                    // sprite keeps unit scale.
                    icon.transform.localScale = Vector3.one * (size > 0 ? scale / size : 1f);
                    icon.AddComponent<SpriteRenderer>().sprite = sprite;
                }
            }
        }

        /// <summary>
        /// The page argument supports paging: the dialog's page callback reopens it through this
        /// method, and rule changes are written via sign.Set.
        /// </summary>
        internal static void OpenDialog(ChestSign sign, Player player, int page = 0)
        {
            if (sign == null || !sign.IsValid || player == null) return;
            int linked = LinkedChests(sign).Count();
            bool assigning = ChestSignAssignment.IsActive(sign);
            List<VikingDialog.Option> chestOptions = new List<VikingDialog.Option>
            {
                new VikingDialog.Option(string.Format("{0} ({1})", assigning ? "$vnpc_csign_pick_stop" : "$vnpc_csign_pick", linked),
                    PrivateArea.CheckAccess(sign.transform.position, 0f, false, false), () => ChestSignAssignment.Toggle(sign, player)).WithIcon("piece_chest_wood"),
            };
            ChestTags.OpenRules(sign.transform, sign.View.GetZDO(), (mode, jobs) => sign.Set(mode, jobs),
                "$vnpc_chest_sign", string.Format("$vnpc_csign_linked: {0}", (object)linked), chestOptions, p => OpenDialog(sign, player, p), page);
        }
    }

    /// <summary>Знаки на выставленной табличке — размер поверхностей подбирается динамически.</summary>
    public sealed class SignIconSize : MonoBehaviour
    {
        /// <summary>
        /// Sprite-id list last drawn on this face, compared by SetIcons to skip rebuilds.
        /// </summary>
        public string Signature;
        /// <summary>
        /// Defaults used only until MakeIconFaces sets the measured size.
        /// </summary>
        public float Width = 0.3f, Height = 0.3f;
    }

    /// <summary>Привязка сундуков к табличке (значки, режим, выбор сундуков).</summary>
    public sealed class ChestSign : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView m_view;
        private SignIconSize[] m_faces;
        /// <summary>
        /// Next Time.time at which icons are redrawn; 0 forces a redraw on the next Update.
        /// </summary>
        private float m_iconAt;

        private void Awake() => m_view = GetComponent<ZNetView>();
        internal ZNetView View => m_view;
        internal bool IsValid => m_view != null && m_view.IsValid();

        // значки сундуков на этой табличке (1/с)
        private void Update()
        {
            // Throttles redraws to once per second, and only while the network view is valid.
            if (Time.time < m_iconAt || !IsValid) return;
            m_iconAt = Time.time + 1f;
            if (m_faces == null) m_faces = ChestSigns.MakeIconFaces(gameObject);
            ChestSigns.SetIcons(m_faces, ChestSigns.RuleIcons(m_view.GetZDO(), "HelmetBronze|HelmetLeather"));
        }

        internal void Set(ChestTags.Mode mode, string jobs)
        {
            if (!IsValid) return;
            // Claims ownership of the sign's ZDO before writing the mode and jobs keys; jobs is
            // stored as an empty string when null.
            m_view.ClaimOwnership();
            m_view.GetZDO().Set(ChestTags.ModeKey, (int)mode);
            m_view.GetZDO().Set(ChestTags.JobsKey, jobs ?? "");
            // Resets the throttle so the new rule shows on the next frame instead of up to a
            // second later.
            m_iconAt = 0;
            VikingNpc.ForgetChestLabels();
        }

        public string GetHoverName() => "$vnpc_chest_sign";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            if (!IsValid) return "";
            string assign = ChestSignAssignment.IsActive(this) ? "$vnpc_room_assign_on" : "$vnpc_room_assign_off";
            return Localization.instance.Localize(
                "<color=#ffd070>$vnpc_chest_sign</color>: " + ChestTags.Describe(m_view.GetZDO()) + "\n" +
                string.Format("$vnpc_csign_linked: {0}\n", ChestSigns.LinkedChests(this).Count()) +
                "[<color=yellow><b>$KEY_Use</b></color>] $vnpc_tag_choose\n" +
                "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + assign);
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold presses, non-player users and invalid signs are refused; alt use toggles
            // assignment only after a ward check, and plain use opens the rules dialog.
            if (hold || !(user is Player player) || !IsValid) return false;
            if (alt) { if (PrivateArea.CheckAccess(transform.position, 0f, true)) ChestSignAssignment.Toggle(this, player); }
            else ChestSigns.OpenDialog(this, player);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>Режим привязки сундуков к табличке (зелёный = сундук привязан).</summary>
    internal static class ChestSignAssignment
    {
        /// <summary>
        /// Only one assignment session exists at a time, stored as the sign and player pair.
        /// </summary>
        private static ChestSign s_sign;
        private static Player s_player;
        private static readonly List<GameObject> s_marks = new List<GameObject>();
        private static float s_refreshAt;
        internal static bool Active => s_sign != null && s_player != null;
        internal static bool IsActive(ChestSign sign) => Active && s_sign == sign;

        internal static void Toggle(ChestSign sign, Player player)
        {
            // Using the same sign again ends its session; otherwise any running chest or room
            // assignment is stopped first, so only one mode stays live.
            if (IsActive(sign)) { Stop(); return; }
            Stop();
            SettlementRoomAssignment.Stop();
            s_sign = sign; s_player = player;
            player.Message(MessageHud.MessageType.Center, "$vnpc_csign_help");
            Refresh();
        }

        internal static void Stop()
        {
            foreach (GameObject mark in s_marks) if (mark != null) UnityEngine.Object.Destroy(mark);
            s_marks.Clear();
            s_sign = null; s_player = null;
        }

        internal static void Update()
        {
            // ReferenceEquals only detects "no session"; the Unity == null test that follows also
            // catches a sign object that has been destroyed.
            if (ReferenceEquals(s_sign, null)) return;
            // The session also ends once the sign becomes invalid or the player moves more than 25
            // m away.
            if (s_sign == null || s_player == null || !s_sign.IsValid || Vector3.Distance(s_player.transform.position, s_sign.transform.position) > 25f) { Stop(); return; }
            if (Time.time >= s_refreshAt) Refresh();
            if (GameCamera.instance != null)
            {
                Vector3 cam = GameCamera.instance.transform.position;
                // Turns each marker to face along the camera's line of sight, so it stays oriented
                // to the viewer as the camera moves.
                foreach (GameObject mark in s_marks) if (mark != null) mark.transform.rotation = Quaternion.LookRotation(mark.transform.position - cam);
            }
        }

        private static void Refresh()
        {
            // Markers are rebuilt from scratch every 0.5 s, picking up chests built or removed in
            // range.
            s_refreshAt = Time.time + 0.5f;
            foreach (GameObject mark in s_marks) if (mark != null) UnityEngine.Object.Destroy(mark);
            s_marks.Clear();
            Vector3 position = s_sign.transform.position;
            foreach (Container chest in AreaScan.Components<Container>(position, ChestSigns.Range, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore))
            {
                if (!ChestSigns.CanLink(chest)) continue;
                ZDO zdo = chest.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) continue;
                bool linked = ChestSigns.IsLinked(zdo, position);
                bool other = !linked && zdo.GetBool(ChestSigns.LinkSetKey, false);
                GameObject mark = new GameObject("vnpc_chest_sign_mark");
                mark.transform.position = chest.transform.position + Vector3.up * 1.3f;
                TextMesh text = mark.AddComponent<TextMesh>();
                // Filled green means linked to this sign, filled blue linked to another sign, and
                // hollow yellow unlinked.
                text.text = linked || other ? "●" : "○";
                text.color = linked ? new Color(0.45f, 1f, 0.55f) : other ? new Color(0.55f, 0.8f, 1f) : new Color(1f, 0.85f, 0.35f);
                text.fontSize = 42; text.characterSize = 0.08f; text.anchor = TextAnchor.MiddleCenter;
                s_marks.Add(mark);
            }
        }

        /// <summary>
        /// Returning true swallows Player.Interact; only the session's player is handled and hold
        /// presses are always swallowed.
        /// </summary>
        internal static bool HandleUse(Player player, GameObject target, bool hold, bool alt)
        {
            if (!Active || player != s_player) return false;
            if (hold) return true;
            // Using the active sign itself passes through, so its own Interact can still end the
            // session.
            if (target != null && target.GetComponentInParent<ChestSign>() == s_sign) return false;
            Container container = target != null ? target.GetComponentInParent<Container>() : null;
            ZNetView view = container != null ? container.GetComponent<ZNetView>() : null;
            // Targets without a valid container view are swallowed without effect.
            if (view == null || !view.IsValid()) return true;
            // Presses within 0.3 s of the last handled use are ignored, measured in unscaled time.
            if (Time.unscaledTime - s_lastUseAt < 0.3f) return true;
            s_lastUseAt = Time.unscaledTime;
            if (!ChestSigns.CanLink(container)) { player.Message(MessageHud.MessageType.Center, "$vnpc_csign_not_chest"); return true; }
            if (!PrivateArea.CheckAccess(container.transform.position, 0f, true)) return true;
            ZDO zdo = view.GetZDO();
            Vector3 signPosition = s_sign.transform.position;
            view.ClaimOwnership();
            // Plain use on an already linked chest changes nothing; alt use unlinks it, clearing
            // both keys.
            if (ChestSigns.IsLinked(zdo, signPosition))
            {
                if (!alt) return true;
                zdo.Set(ChestSigns.LinkSetKey, false);
                zdo.Set(ChestSigns.LinkPosKey, Vector3.zero);
                player.Message(MessageHud.MessageType.Center, "$vnpc_csign_unlinked");
            }
            else if (!alt)
            {
                zdo.Set(ChestSigns.LinkPosKey, signPosition);
                zdo.Set(ChestSigns.LinkSetKey, true);
                player.Message(MessageHud.MessageType.Center, "$vnpc_csign_linked_msg");
            }
            VikingNpc.ForgetChestLabels();
            Refresh();
            return true;
        }
        /// <summary>
        /// Starts far in the past so the first use is never debounced.
        /// </summary>
        private static float s_lastUseAt = -100f;
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class ChestSignInteractPatch
    {
        /// <summary>
        /// A false return from the prefix skips Player.Interact whenever HandleUse consumed the
        /// press.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt) => !ChestSignAssignment.HandleUse(__instance, go, hold, alt);
    }
}
