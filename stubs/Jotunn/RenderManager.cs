// Stand-in for the Jotunn library: RenderManager renders a prefab into an icon sprite. Nothing is rendered here: a
// request gets a blank sprite of the size it asks for.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager s_instance;
        public static RenderManager Instance => s_instance ??= new RenderManager();

        /// <summary>The rotation that shows a piece from above and to the side.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public Sprite Render(RenderRequest renderRequest)
        {
            int width = Mathf.Max(1, renderRequest.Width), height = Mathf.Max(1, renderRequest.Height);
            Sprite sprite = Sprite.Create(new Texture2D(width, height), new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target != null ? renderRequest.Target.name : "render";
            return sprite;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; }
        }
    }
}
