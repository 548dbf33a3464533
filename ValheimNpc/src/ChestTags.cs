/*
 * Lets players build a small tag piece beside a storage chest and store an access rule on it. The
 * rule lives on the tag's ZDO as a mode integer and a pipe-joined job list. RegisterPiece clones
 * the sign prefab into the tag piece and adds it to the hammer. ChestTag is the component on every
 * placed tag, and ChestTagPlacementPatch lets its ghost be placed even when it overlaps a chest.
 * TagOf and RuleZdo find the rule for a given chest, ModeOf, JobsOf and Describe read it back, and
 * OpenRules builds the paged dialog used by tags and chest signs, writing through a
 * caller-supplied setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    // Buildable tags set beside a storage chest. A tag decides which vikings may
    // use the chest: everyone, no one, the treasury, or the chosen jobs.
    internal static class ChestTags
    {
        internal const string PrefabName = "vnpc_chest_tag";
        /// <summary>
        /// Radius in metres for both searches: a tag looking for its chest and a chest looking for
        /// its tags.
        /// </summary>
        internal const float Reach = 2f;

        // What the tag is for. Fresh tags start with everything, just like
        // untagged chests.
        internal enum Mode { All, DoNotTouch, Jobs, Treasury }
        /// <summary>
        /// Both keys are hashed from fixed names, so tags written under other names read as the
        /// defaults: Mode.All and no jobs.
        /// </summary>
        internal static readonly int ModeKey = "vnpc_tag_mode".GetStableHashCode();
        internal static readonly int JobsKey = "vnpc_tag_jobs".GetStableHashCode();

        /// <summary>
        /// Set once the piece is built; later RegisterPiece calls only re-add it to the hammer.
        /// </summary>
        private static GameObject s_prefab;
        /// <summary>
        /// Zero means the mask has not been looked up yet; Mask fills it on first use.
        /// </summary>
        private static int s_mask;

        internal static void RegisterPiece()
        {
            // Unsubscribes itself, so the vanilla-prefabs event builds the piece at most once per
            // subscription.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            if (s_prefab != null)
            {
                AddToHammer(ObjectDB.instance);
                return;
            }

            // Cloned from the sign, without its text and its own interaction.
            GameObject sign = PrefabManager.Instance.GetPrefab("sign");
            GameObject wood = PrefabManager.Instance.GetPrefab("Wood");
            // Without both source prefabs nothing is registered and s_prefab stays null, so later
            // AddToHammer calls do nothing.
            if (sign == null || wood == null)
            {
                Plugin.Log.LogWarning("Не удалось создать бирку сундука");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, sign.name);
            // Removes every hover, interact and text component from the clone, children and
            // inactive ones included, so only ChestTag answers the player.
            foreach (MonoBehaviour old in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (old is Hoverable || old is Interactable || old is TextReceiver)
                    MonoBehaviour.DestroyImmediate(old);
            }

            prefab.transform.localScale = Vector3.one * 0.55f;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // no wear without support, and nothing rests on it
                wear.m_noSupportWear = false;
                wear.m_supports = false;
            }
            // ChestTag supplies the hover text and dialog in place of the removed sign behaviour.
            prefab.AddComponent<ChestTag>();

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "$vnpc_chest_tag";
            piece.m_description = "$vnpc_chest_tag_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            // Costs one wood, which is returned when the piece is deconstructed because m_recover
            // is set.
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1, m_recover = true },
            };

            PrefabManager.Instance.AddPrefab(prefab);
            s_prefab = prefab;
            AddToHammer(ObjectDB.instance);
        }

        internal static void AddToHammer(ObjectDB db)
        {
            // Also skipped while the settlement module is off, so the piece only reaches the
            // hammer with that module enabled.
            if (s_prefab == null || db == null || !VikingModules.Settlement) return;
            PieceTable table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // The Contains check keeps repeated calls from adding the piece twice.
            if (table != null && !table.m_pieces.Contains(s_prefab))
                table.m_pieces.Add(s_prefab);
        }

        private static int Mask
        {
            get
            {
                // Looked up once and cached; zero serves as the not-yet-set marker.
                if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid");
                return s_mask;
            }
        }

        // The tag designating a chest: of the tags within reach, the nearest
        // one whose chest it is.
        internal static ChestTag TagOf(Container chest)
        {
            if (chest == null) return null;
            // Each tag near the chest counts only if its own nearest chest is this one, so a tag
            // between two chests belongs to the closer one. Example: a tag 0.8 m from chest A and
            // 1.5 m from chest B counts for A only; TagOf(B) skips it and returns the next nearest
            // tag pointing at B, or null. Distinct removes a tag hit through several colliders.
            return Physics.OverlapSphere(chest.transform.position, Reach, Mask, QueryTriggerInteraction.Collide)
                .Select(delegate(Collider collider) { return collider.GetComponentInParent<ChestTag>(); })
                .Where(delegate(ChestTag tag) { return tag != null && tag.IsValid; })
                .Distinct()
                .OrderBy(delegate(ChestTag tag) { return Vector3.Distance(tag.transform.position, chest.transform.position); })
                .FirstOrDefault(delegate(ChestTag tag) { return tag.Chest() == chest; });
        }

        internal static Mode ModeOf(ZDO zdo)
        {
            // A null ZDO and a missing key both read as Mode.All, matching an untagged chest.
            return zdo == null ? Mode.All : (Mode)zdo.GetInt(ModeKey, (int)Mode.All);
        }

        internal static HashSet<VikingJob> JobsOf(ZDO zdo)
        {
            HashSet<VikingJob> jobs = new HashSet<VikingJob>();
            // Parses the pipe-separated names written by OpenRules. A missing or empty string
            // splits into one empty part that fails to parse, giving an empty set. Unknown names
            // and None are dropped, and repeats collapse in the set.
            foreach (string s in (zdo?.GetString(JobsKey, "") ?? "").Split('|'))
            {
                VikingJob job; if (Enum.TryParse(s, out job) && job != VikingJob.None) jobs.Add(job);
            }
            return jobs;
        }

        // What the hover text and the dialog say: Everything, Private, Treasury or the jobs.
        internal static string Describe(ZDO zdo)
        {
            switch (ModeOf(zdo))
            {
                case Mode.DoNotTouch: return "$vnpc_tag_private";
                case Mode.Treasury: return "$vnpc_tag_treasury";
                case Mode.Jobs:
                    HashSet<VikingJob> jobs = JobsOf(zdo);
                    // A Jobs rule with an empty list is described as Everything, the same way
                    // OpenRules ticks it.
                    return jobs.Count == 0 ? "$vnpc_tag_all"
                        : string.Join(", ", jobs.Select(delegate(VikingJob job) { return "$vnpc_job_" + job.ToString().ToLowerInvariant(); }));
                default: return "$vnpc_tag_all";
            }
        }

        // The tag's dialog; a note is shown when no chest is within reach.
        internal static void OpenDialog(ChestTag tag, Player player, int page = 0)
        {
            if (tag == null || !tag.IsValid || player == null) return;
            // The note appears when Chest() finds nothing within Reach; the dialog still opens and
            // changes are still written to the tag.
            string note = tag.Chest() != null ? "" : "<color=#ff8080>$vnpc_tag_no_chest</color>";
            // The setter writes to this tag, and reopen re-enters OpenDialog at the given page, so
            // the dialog is rebuilt after every choice.
            OpenRules(tag.transform, tag.View.GetZDO(),
                delegate(Mode mode, string jobs) { tag.Set(mode, jobs); },
                "$vnpc_chest_tag", note, null,
                delegate(int p) { OpenDialog(tag, player, p); }, page);
        }

        // The rule dialog behind a tag and behind a chest sign: Everything,
        // Private, Treasury (with wages on) and nine jobs a page. Changes need
        // access to the spot; head options come first.
        internal static void OpenRules(Transform anchor, ZDO zdo, Action<Mode, string> set,
            string title, string extra, List<VikingDialog.Option> head, Action<int> reopen, int page)
        {
            Mode mode = ModeOf(zdo);
            HashSet<VikingJob> chosen = JobsOf(zdo);
            // Without access to the private area at the anchor, rule options are created with
            // owned false; paging and leave always pass true.
            bool owned = PrivateArea.CheckAccess(anchor.position, 0f, false, false);
            List<VikingJob> all = VikingNpc.Jobs.Where(delegate(VikingJob job) { return job != VikingJob.None; }).ToList();
            // nine jobs a page
            int per = 9, pages = Mathf.Max(1, Mathf.CeilToInt(all.Count / (float)per));
            // Out-of-range requests are pulled back, e.g. -1 or 5 with three pages become 0 or 2.
            page = Mathf.Clamp(page, 0, pages - 1);

            // Copies head, so the caller's list is left unchanged and its options come before the
            // rule options.
            List<VikingDialog.Option> opts = new List<VikingDialog.Option>(head ?? new List<VikingDialog.Option>());
            // Everything is ticked for Mode.All and also for Jobs with an empty list.
            opts.Add(new VikingDialog.Option("$vnpc_tag_all" + (mode == Mode.All || (mode == Mode.Jobs && chosen.Count == 0) ? " ✔" : ""), owned,
                delegate { set(Mode.All, ""); reopen(page); }).WithIcon("piece_chest_wood"));
            opts.Add(new VikingDialog.Option("$vnpc_tag_private" + (mode == Mode.DoNotTouch ? " ✔" : ""), owned,
                delegate { set(Mode.DoNotTouch, ""); reopen(page); }).WithIcon("Rested"));
            // Treasury is offered only while wages are on, but a tag already in Treasury mode
            // keeps that mode while the option is hidden.
            if (Plugin.Wages.Value)
                opts.Add(new VikingDialog.Option("$vnpc_tag_treasury" + (mode == Mode.Treasury ? " ✔" : ""), owned,
                    delegate { set(Mode.Treasury, ""); reopen(page); }).WithIcon("Coins"));
            // Only the current page's slice is listed, e.g. page index 1 shows jobs 10 to 18.
            foreach (VikingJob job in all.Skip(page * per).Take(per))
            {
                // The handlers capture mode, chosen and on as they were when the dialog was built;
                // reopen rebuilds the dialog after each change, so the captured state matches what
                // is stored.
                bool on = mode == Mode.Jobs && chosen.Contains(job);
                opts.Add(new VikingDialog.Option("$vnpc_job_" + job.ToString().ToLowerInvariant() + (on ? " ✔" : ""), owned,
                    delegate
                    {
                        // toggle from the current state; no jobs left means everything
                        HashSet<VikingJob> next = new HashSet<VikingJob>(mode == Mode.Jobs ? chosen : new HashSet<VikingJob>());
                        if (on) next.Remove(job); else next.Add(job);
                        set(next.Count > 0 ? Mode.Jobs : Mode.All, string.Join("|", next));
                        reopen(page);
                    }).WithIcon(VikingUi.JobIcon(job)));
            }
            if (page > 0) opts.Add(new VikingDialog.Option("$vnpc_resource_prev", true, delegate { reopen(page - 1); }));
            if (page + 1 < pages) opts.Add(new VikingDialog.Option("$vnpc_resource_next", true, delegate { reopen(page + 1); }));
            opts.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));

            // extra goes on its own line, and only when it is non-empty.
            string tail = string.IsNullOrEmpty(extra) ? "" : "\n" + extra;
            VikingDialog.Open(anchor, title,
                string.Format("$vnpc_tag_now: <b>{0}</b>\n$vnpc_tag_hint ({1}/{2}){3}",
                    ChestTags.Describe(zdo), page + 1, pages, tail), opts, null);
        }

        // the rules of a chest: the tag it stands under, else the sign on it
        internal static ZDO RuleZdo(Container chest)
        {
            // A tag beside the chest wins over a sign on it; with neither the result is null,
            // which ModeOf reads as Everything.
            ZDO zdo = TagOf(chest)?.View.GetZDO();
            if (zdo != null) return zdo;
            ChestSign sign = ChestSigns.SignOf(chest);
            return sign != null ? sign.View.GetZDO() : null;
        }
    }

    // A tag ghost the game refuses for overlapping a storage chest may still be
    // placed: it is meant to stand by the chest.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class ChestTagPlacementPatch
    {
        /// <summary>
        /// Harmony field references read and write Player's private ghost and placement status
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static int s_mask;

        /// <summary>
        /// Runs after the game's placement check. Any Invalid status, whatever its cause, becomes
        /// Valid when a built chest lies within 0.5 m of a tag ghost, and the red ghost highlight
        /// is cleared to match.
        /// </summary>
        static void Postfix(Player __instance)
        {
            GameObject ghost = s_ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return;
            if (s_status(__instance) != Player.PlacementStatus.Invalid) return;
            if (ghost.GetComponent<ChestTag>() == null) return;
            if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid");
            bool inside = Physics.OverlapSphere(ghost.transform.position, 0.5f, s_mask, QueryTriggerInteraction.Ignore)
                .Any(delegate(Collider collider)
                {
                    Container c = collider.GetComponentInParent<Container>();
                    // Requiring a Piece limits the check to built containers, and the ghost and
                    // its children are excluded.
                    return c != null && c.GetComponent<Piece>() != null
                        && c.gameObject != ghost && !c.transform.IsChildOf(ghost.transform);
                });
            if (!inside) return;
            s_status(__instance) = Player.PlacementStatus.Valid;
            ghost.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
        }
    }

    // The tag piece: hover text, its dialog and the rule icons on its faces.
    public sealed class ChestTag : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Filled in Awake; IsValid stays false until this view exists and is valid.
        /// </summary>
        private ZNetView m_view;
        /// <summary>
        /// Icon faces are created on the first refresh, not in Awake.
        /// </summary>
        private SignIconSize[] m_faces;
        /// <summary>
        /// Next time the icons may refresh; it starts at 0, so the first valid Update refreshes at
        /// once.
        /// </summary>
        private float m_iconAt;

        void Awake()
        {
            m_view = GetComponent<ZNetView>();
        }

        internal ZNetView View { get { return m_view; } }
        internal bool IsValid { get { return m_view != null && m_view.IsValid(); } }

        // the rule icons are refreshed once a second
        void Update()
        {
            if (Time.time < m_iconAt || !IsValid) return;
            m_iconAt = Time.time + 1f;
            if (m_faces == null) m_faces = ChestSigns.MakeIconFaces(gameObject);
            ChestSigns.SetIcons(m_faces, ChestSigns.RuleIcons(m_view.GetZDO(), "piece_chest_wood"));
        }

        // the chest this tag designates: the nearest storage chest within reach
        internal Container Chest()
        {
            // Returns the nearest built container within Reach and skips anything under a Vagon.
            // ChestTags.TagOf accepts a tag for a chest only when this method returns that same
            // chest.
            return Physics.OverlapSphere(transform.position, ChestTags.Reach,
                    LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Collide)
                .Select(delegate(Collider collider) { return collider.GetComponentInParent<Container>(); })
                .Where(delegate(Container container)
                {
                    // built chests only, no carts
                    return container != null && container.GetComponent<Piece>() != null
                        && container.GetComponentInParent<Vagon>() == null;
                })
                .Distinct()
                .OrderBy(delegate(Container container) { return Vector3.Distance(container.transform.position, transform.position); })
                .FirstOrDefault();
        }

        internal void Set(ChestTags.Mode mode, string jobs)
        {
            if (!IsValid) return;
            // Ownership of the ZDO is claimed before both keys are written.
            m_view.ClaimOwnership();
            m_view.GetZDO().Set(ChestTags.ModeKey, (int)mode);
            // A null job list is stored as an empty string, which JobsOf reads as an empty set.
            m_view.GetZDO().Set(ChestTags.JobsKey, jobs ?? "");
            // Runs after every write, including writes made from the rule dialog.
            VikingNpc.ForgetChestLabels();
        }

        public string GetHoverName() { return "$vnpc_chest_tag"; }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            if (!IsValid) return "";
            // Localizing here resolves the $ tokens from Describe into the current language.
            return Localization.instance.Localize(
                "<color=#ffd070>$vnpc_chest_tag</color>: " + ChestTags.Describe(m_view.GetZDO()) + "\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] $vnpc_tag_choose");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // A held use key is ignored, so the dialog opens once per press; users that are not
            // players get false.
            if (hold || player == null || !IsValid) return false;
            ChestTags.OpenDialog(this, player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on a tag.
            return false;
        }
    }
}
