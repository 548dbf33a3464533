// Stand-in for the game itself: EnvMan, the day cycle and weather. Days and the time of day come from the network
// time (ZNet.GetTimeSeconds, which the frame loop advances). The weather is clear until the host forces one of the
// game's environments by name (SetForceEnvironment("Rain")); "" gives the clear weather back.
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public long m_dayLengthSec = 1800L;

    /// <summary>The game's weathers that the project tells apart; rain and thunderstorms are wet.</summary>
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear" },
        new EnvSetup { m_name = "Misty" },
        new EnvSetup { m_name = "LightRain", m_isWet = true },
        new EnvSetup { m_name = "Rain", m_isWet = true },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true },
        new EnvSetup { m_name = "Snow" },
        new EnvSetup { m_name = "SnowStorm" },
    };

    private string m_forceEnv = "";

    private void Awake()
    {
        instance = this;
    }

    private double NetTime => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    /// <summary>The day number: a new day starts a little before dawn (at fraction 0.15).</summary>
    public int GetDay(double time) => (int)((time - m_dayLengthSec * 0.15) / m_dayLengthSec);

    public int GetDay() => GetDay(NetTime);

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction()
    {
        double t = NetTime / m_dayLengthSec;
        return (float)(t - System.Math.Floor(t));
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f <= 0.25f || f >= 0.75f;
    }

    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment().m_isWet;

    /// <summary>The forced environment, else the first (clear).</summary>
    public EnvSetup GetCurrentEnvironment() => m_environments.Find(env => env.m_name == m_forceEnv) ?? m_environments[0];

    /// <summary>Forces an environment by name until another is forced; "" (or an unknown name) gives the usual weather back.</summary>
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public float GetWindIntensity() => 0.5f;

    /// <summary>Direction the sunlight travels: down at noon, level at dawn and dusk.</summary>
    public Vector3 GetSunDirection()
    {
        float angle = (GetDayFraction() - 0.25f) * Mathf.PI * 2f;
        return -new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0.2f).normalized;
    }
}
