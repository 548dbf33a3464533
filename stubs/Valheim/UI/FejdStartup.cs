// Stand-in for the game itself: FejdStartup, the main menu. When it comes up the game's prefabs are in memory
// (VanillaPrefabs.Load); Jotunn hooks its Awake to tell the mods so, before any world is loaded.
using UnityEngine;
using System.Runtime.CompilerServices;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void Awake()
    {
        instance = this;
        VanillaPrefabs.Load();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
