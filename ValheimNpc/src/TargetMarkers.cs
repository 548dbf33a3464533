/*
 * Each frame, collects the living enemies that the local player's own Viking NPCs are targeting
 * within 60 metres of the camera, and keeps one red ▼ text mark per enemy. First it destroys marks
 * whose target left that set. Then it creates missing marks under a shared root object and moves
 * every mark to its target. If icons are off, the HUD is hidden, or there is no player or camera,
 * the set stays empty and all marks are removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Метки над целями: над врагом, которого сейчас бьёт спутник локального игрока, висит красная стрелка,
    /// чтобы было видно, кого выбрал отряд. Вызывается каждый кадр после камеры (StatusIconsCameraPatch).
    /// </summary>
    internal static class TargetMarkers
    {
        private const float Range = 60f;

        private static GameObject s_root;
        /// <summary>
        /// Keyed by target character; a mark lives only while its target stays in the set built
        /// this frame.
        /// </summary>
        private static readonly Dictionary<Character, TextMesh> s_marks = new Dictionary<Character, TextMesh>();

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();
            HashSet<Character> targets = new HashSet<Character>();
            if (player != null && cam != null && Plugin.ShowStatusIcons.Value && Hud.instance != null && !Hud.IsUserHidden())
                foreach (VikingNpc npc in VikingNpc.All)
                {
                    if (npc == null || !npc.NetView.IsValid() || !npc.IsOwnedBy(player)) continue;
                    Character target = npc.CurrentTargetForMarker();
                    if (target != null && !target.IsDead() && Vector3.Distance(target.transform.position, cam.transform.position) < Range)
                        targets.Add(target);
                }

            // Loops over a copy of the keys because entries are removed inside the loop; a
            // destroyed Character compares equal to null under Unity's operator, so its mark is
            // dropped too.
            foreach (Character gone in new List<Character>(s_marks.Keys))
            {
                if (gone != null && targets.Contains(gone)) continue;
                if (s_marks[gone] != null) Object.Destroy(s_marks[gone].gameObject);
                s_marks.Remove(gone);
            }
            if (targets.Count == 0) return;

            if (s_root == null) s_root = new GameObject("VNPC_TargetMarkers");
            foreach (Character target in targets)
            {
                if (!s_marks.TryGetValue(target, out TextMesh mark) || mark == null)
                {
                    mark = WorldText.Create(s_root.transform, .06f);
                    mark.anchor = TextAnchor.MiddleCenter;
                    mark.text = "▼";
                    mark.color = new Color(1f, 0.3f, 0.2f);
                    s_marks[target] = mark;
                }
                // Placed 0.6 above the target's top point and given the camera's rotation, so the
                // arrow faces the viewer and stays upright on screen.
                mark.transform.position = target.GetTopPoint() + Vector3.up * 0.6f;
                mark.transform.rotation = cam.transform.rotation;
            }
        }
    }
}
