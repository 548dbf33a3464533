// Stand-in for the game itself: Utils, the game's small helpers (flat distances, prefab names, the camera, child search).
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The prefab's name of an instance: its name without "(Clone)" and what follows a space or '('.</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        return name.Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static Camera GetMainCamera() => Camera.main;

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }
}
