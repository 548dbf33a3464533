// Part of the Unity engine stand-in: meshes and renderers. They hold what is set on them and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Bounds m_bounds;

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = value ?? new Vector3[0]; RecalculateBounds(); } }
        /// <summary>
        /// The getter returns the stored array itself, so edits to it change the mesh. Unity
        /// returns a copy.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];

        public Color[] colors { get; set; } = new Color[0];

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
        public MeshTopology topology { get; private set; } = MeshTopology.Triangles;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        /// <summary>
        /// The submesh argument is ignored, so every call replaces the mesh's single index list.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { triangles = indices; this.topology = topology; }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetIndices(indices.ToArray(), topology, submesh);

        public void MarkDynamic() { }

        public void SetTriangles(List<int> tris, int submesh) => triangles = tris.ToArray();
        /// <summary>
        /// Colors and indexFormat are kept here, while Unity's Clear also drops vertex colors.
        /// </summary>
        public void Clear() { m_vertices = new Vector3[0]; triangles = new int[0]; m_bounds = default; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        private MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_block = new MaterialPropertyBlock(); properties?.CopyTo(m_block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (m_block != null) m_block.CopyTo(dest); else dest.Clear(); }

        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        /// <summary>
        /// This returns the shared material. Unity's getter instead gives the renderer its own
        /// instantiated copy.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value ?? new Material[0]; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        /// <summary>World box of the renderer: the mesh's bounds when there is a MeshFilter, else a unit box at the position.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Transform t = transform;
                Bounds world = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
