// Stand-in for the game itself: Game, the running world session (Start when the world comes up, Shutdown when it ends).
using UnityEngine;
using System.Runtime.CompilerServices;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static int m_worldLevel;

    public float m_worldLevelGearBaseAC = 2f;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    public void Shutdown()
    {
        if (ZNet.instance != null)
            ZNet.instance.Save(true);
    }
}
