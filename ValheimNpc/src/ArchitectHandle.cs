/*
 * Builds the glowing grip spheres around an Architect stone and lets the local player start or
 * stop a drag on one by using it. Create makes a sphere on the non-solid piece layer and gives it
 * an unlit tint and a child point light, gold for the top grip and green for the sides, then ties
 * it to its stone and side. Place works out its world position from the stone's size, centre
 * offset, bottom and yaw, so it has to run again whenever any of those change. Hover text and
 * Interact both ask the stone whether this grip is the one being dragged.
 */
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>The Architect stone's drag-grips — the Architect moves the house by
    /// grabbing these, physically, one at a time. One unlit sphere per side and one
    /// for the top.</summary>
    public sealed class ArchitectHandle : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Picks which offset Place uses; Top is the default branch there.
        /// </summary>
        internal enum Side { Left, Right, Back, Front, Top }
        internal Side Which;
        /// <summary>
        /// Set only by Create; without it Place and Interact bail out and the hover text shows the
        /// plain drag prompt.
        /// </summary>
        private ArchitectStone m_stone;

        internal static ArchitectHandle Create(ArchitectStone stone, Side side, Transform parent)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "handle_" + side;
            go.transform.SetParent(parent, true);
            // A unit sphere scaled by 0.6 has a radius of 0.3, so Place's extra 0.6 beyond each
            // face leaves a 0.3 gap between the face and the sphere's surface.
            go.transform.localScale = Vector3.one * 0.6f;
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            Shader unlit = Shader.Find("Sprites/Default");
            // With no such shader the sphere keeps its default material, but it still gets its
            // light.
            if (unlit != null)
            {
                go.GetComponent<MeshRenderer>().material = new Material(unlit)
                {
                    color = side == Side.Top ? new Color(1f, 0.85f, 0.3f, 0.9f) : new Color(0.35f, 1f, 0.45f, 0.9f)
                };
            }
            Light glow = new GameObject("light").AddComponent<Light>();
            // Parented without keeping the world pose, so the light sits at the sphere's centre.
            glow.transform.SetParent(go.transform, false);
            glow.type = LightType.Point;
            glow.range = 3f;
            glow.intensity = 1.5f;
            glow.color = side == Side.Top ? new Color(1f, 0.85f, 0.3f) : new Color(0.35f, 1f, 0.45f);
            ArchitectHandle handle = go.AddComponent<ArchitectHandle>();
            handle.Which = side;
            handle.m_stone = stone;
            return handle;
        }

        /// <summary>Puts the sphere where its grip is: out at each face, at the
        /// Architect's eye level in walk mode or a little above the floor otherwise.
        /// The top grip sits on the corner in walk mode and above the roof's middle
        /// otherwise.</summary>
        internal void Place()
        {
            if (m_stone == null) return;
            Player me = Player.m_localPlayer;
            // Height in the stone's frame: eye at y 32.0 over a stone at 30.0 gives 1.8 in walk
            // mode.
            float level = ArchitectStone.WalkMode && me != null
                ? me.GetEyePoint().y - m_stone.transform.position.y - 0.2f
                : m_stone.Bottom + 1.4f;
            // Half the size plus 0.6 out from the middle, so a width of 8 puts the side grips 4.6
            // out.
            float edgeX = m_stone.Size.x * 0.5f + 0.6f;
            float edgeZ = m_stone.Size.z * 0.5f + 0.6f;
            Vector3 local;
            switch (Which)
            {
                case Side.Left:  local = new Vector3(-edgeX, level, 0f); break;
                case Side.Right: local = new Vector3(edgeX, level, 0f); break;
                case Side.Back:  local = new Vector3(0f, level, -edgeZ); break;
                case Side.Front: local = new Vector3(0f, level, edgeZ); break;
                default:
                    // In walk mode the top grip goes to the +x/+z corner at eye level; otherwise
                    // it goes 0.4 above Bottom plus height.
                    local = ArchitectStone.WalkMode
                        ? new Vector3(edgeX, level, edgeZ)
                        : new Vector3(0f, m_stone.Bottom + m_stone.Size.y + 0.4f, 0f);
                    break;
            }
            // Center is a 2D offset whose y is the stone's local z. The offset and the grip are
            // turned by Yaw together, so at 90 degrees about up the Right grip's (4.6, level, 0)
            // comes out as (0, level, -4.6).
            transform.position = m_stone.transform.position
                + m_stone.Yaw * new Vector3(m_stone.Center.x + local.x, local.y, m_stone.Center.y + local.z);
        }

        // ---- Hoverable -------------------------------------------------------

        public string GetHoverName() { return "$vnpc_architect"; }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            if (m_stone != null && m_stone.IsDragging(this))
            {
                return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $vnpc_architect_release");
            }
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] "
                + (Which == Side.Top ? "$vnpc_architect_drag_top" : "$vnpc_architect_drag_side"));
        }

        // ---- Interactable ----------------------------------------------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Ignoring hold stops a held key from flipping the drag on and off every frame.
            if (hold || m_stone == null || !(user is Player)) return false;
            if (m_stone.IsDragging(this)) m_stone.StopDrag();
            else m_stone.StartDrag(this);
            return true;
        }

        /// <summary>
        /// Items do nothing on a grip.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
