// Stand-in for the game itself: small game types the project reads — random events (one starts when the host calls
// SetRandomEventByName, as the game's "event" console command does, and ends when its time is up), wards
// (PrivateArea: no ward stands, so everybody has access), effect areas (heat, fire...), sound effects and emotes.
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos;
    public float m_eventRange = 96f;
    /// <summary>How long the event lasts, in seconds, and how long it has run.</summary>
    public float m_duration = 60f;
    public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; private set; }

    private RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The running event's time goes on; it ends when its duration is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void FixedUpdate()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.fixedDeltaTime;
        if (m_activeEvent.m_time < m_activeEvent.m_duration) return;
        System.Console.WriteLine("[Valheim] Event " + m_activeEvent.m_name + " is over");
        m_activeEvent = null;
    }

    /// <summary>Starts the event of that name at pos (in place of a running one).</summary>
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        m_activeEvent = new RandomEvent { m_name = name, m_pos = pos };
        System.Console.WriteLine($"[Valheim] Event {name} started at ({pos.x:0}, {pos.z:0})");
    }

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}

public class PrivateArea : MonoBehaviour
{
    public CircleProjector m_areaMarker;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128,
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    /// <summary>How far the area reaches from its centre (the game takes it from the area's collider).</summary>
    public float m_radius = 3f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;

    public float GetRadius() => m_radius;

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if (area != null && (area.m_type & type) != Type.None && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius)
                return area;
        return null;
    }
}

/// <summary>The ring drawn on the ground around a ward or a workbench.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

/// <summary>The grass; there is none to reset here.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    public void ResetGrass(Vector3 center, float radius)
    {
    }
}

/// <summary>A hover text on an object that has no Hoverable of its own.</summary>
public class HoverText : MonoBehaviour
{
    public string m_text = "";
}

public class ZSFX : MonoBehaviour
{
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public enum Emotes
{
    Wave,
    Sit,
    Challenge,
    NoNoNo,
    Point,
    Cower,
    ComeHere,
    Roar,
}
