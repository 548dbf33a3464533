using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Викинги ходят по своей сетке навмеша: свой радиус, рост, высота шага и крутизна,
// своя мелкая сетка вокселей.
internal static class VikingPathAgent
{
    /// <summary>
    /// The same value keys viking tiles in VikingNavmesh and filters them in
    /// DoorlessVikingTilePatch.
    /// </summary>
    public const Pathfinding.AgentType Type = (Pathfinding.AgentType)61;

    // Радиус тела викинга; радиус агента берётся из него в пределах 0,25–0,35 м.
    public static float BodyRadius = 0.37f;

    /// <summary>
    /// Stays -1 until the game has set up its agents.
    /// </summary>
    public static int AgentTypeId = -1;
    private static readonly System.Reflection.MethodInfo s_addAgent =
        AccessTools.Method(typeof(Pathfinding), "AddAgent");
    private static System.Reflection.FieldInfo? s_build;

    [HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
    private static class SetupAgentsPatch
    {
        private static void Postfix(Pathfinding __instance)
        {
            object info = s_addAgent.Invoke(__instance, new object[] { Type, null! });
            s_build ??= AccessTools.Field(info.GetType(), "m_build");

            // The settings are a struct: the copy is changed and written back, or the edits would
            // be lost.
            var b = (UnityEngine.AI.NavMeshBuildSettings)s_build.GetValue(info);
            // A body radius of 0.37 gives an agent radius of 0.35.
            b.agentRadius = UnityEngine.Mathf.Clamp(BodyRadius, 0.25f, 0.35f);
            b.agentHeight = 1.5f;
            b.agentClimb = 0.3f;
            b.agentSlope = 85f;    // всё, на что можно встать без скольжения
            // Without this flag the voxel size below is not used.
            b.overrideVoxelSize = true;
            b.voxelSize = 0.1f; // шаг сетки
            s_build.SetValue(info, b);
            AgentTypeId = b.agentTypeID;

            Plugin.Log.LogInfo($"Путь викингов: радиус {b.agentRadius:0.00} м (тело {BodyRadius:0.00}), рост {b.agentHeight} м, шаг сетки {b.voxelSize} м");
        }
    }
}

// Пока собирается кусок сетки викингов, незапертые двери (кроме окон) в нём и на метр
// вокруг выключены: дверь не режет сетку, викинг открывает и закрывает её сам.
[HarmonyPatch(typeof(Pathfinding), "BuildTile")]
internal static class DoorlessVikingTilePatch
{
    private static readonly System.Collections.Generic.List<Collider> s_disabled = new();
    private static readonly System.Collections.Generic.HashSet<Door> s_doors = new();
    private static System.Reflection.FieldInfo? s_tileField;
    private static System.Reflection.FieldInfo? s_centerField;
    private static int s_mask;

    private static void Prefix(Pathfinding __instance, object tile)
    {
        // Cleared first, so Postfix re-enables only what this call turned off.
        s_disabled.Clear();
        if (tile == null) return;
        if (s_tileField == null)
        {
            s_tileField = AccessTools.Field(tile.GetType(), "m_tile");
            s_centerField = AccessTools.Field(tile.GetType(), "m_center");
            s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
        }
        if (s_tileField == null || s_centerField == null) return;
        var raw = ((UnityEngine.Vector3Int)s_tileField.GetValue(tile)!);
        // Only viking tiles are built without doors; other agents keep doors as walls.
        if (raw.z != (int)VikingPathAgent.Type) return;

        var center = (UnityEngine.Vector3)s_centerField.GetValue(tile)!;
        // Шире своего куска на метр к каждой стороне: двери у самого края куска
        // тоже попадают в выборку.
        float half = __instance.m_tileSize / 2f + 1f;
        s_doors.Clear();
        // A half-height of 3000 takes in doors at any height over the tile.
        foreach (Collider c in UnityEngine.Physics.OverlapBox(center, new UnityEngine.Vector3(half, 3000f, half),
            UnityEngine.Quaternion.identity, s_mask, UnityEngine.QueryTriggerInteraction.Ignore))
        {
            Door door = c.GetComponentInParent<Door>();
            // Locked doors and windows stay solid and keep cutting the mesh.
            if (door != null && !NpcDoorLocks.Blocks(door) && !VikingNpc.IsWindow(door)) s_doors.Add(door);
        }
        // The set handles a door with several hit colliders only once.
        foreach (Door d in s_doors)
            foreach (Collider c in d.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger) { c.enabled = false; s_disabled.Add(c); }
    }

    private static void Postfix()
    {
        foreach (Collider c in s_disabled)
            if (c != null) c.enabled = true;
        s_disabled.Clear();
    }

    /// <summary>
    /// Runs even if BuildTile throws, so doors always come back. Running after Postfix is harmless
    /// because the list is already empty. The exception is passed on.
    /// </summary>
    private static System.Exception? Finalizer(System.Exception? __exception)
    {
        Postfix();
        return __exception;
    }
}
