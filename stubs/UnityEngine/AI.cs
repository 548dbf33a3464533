// Part of the Unity engine stand-in: UnityEngine.AI. NavMesh keeps the off-mesh links added to it (no mesh is built);
// NavMeshBuildSettings holds an agent type's build values.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }

        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public float width { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }

    public struct NavMeshLinkInstance
    {
        internal int m_id;
    }

    public static class NavMesh
    {
        private static readonly Dictionary<int, NavMeshLinkData> s_links = new Dictionary<int, NavMeshLinkData>();
        private static int s_nextLink = 1;

        /// <summary>
        /// Unlike Unity, the link only goes into this table and no agent can path over it; the
        /// handle stays valid until RemoveLink. Ids start at 1, so a default handle is never valid.
        /// </summary>
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = s_nextLink++;
            s_links[id] = link;
            return new NavMeshLinkInstance { m_id = id };
        }

        public static void RemoveLink(NavMeshLinkInstance handle) => s_links.Remove(handle.m_id);
        public static bool IsLinkValid(NavMeshLinkInstance handle) => s_links.ContainsKey(handle.m_id);
    }
}
