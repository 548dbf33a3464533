// Stand-in for the game itself: Ship and its helm (ShipControlls), Vagon, Trader (a vendor with its stock).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ship: floats at the water level where the water is deeper than its keel and sails straight ahead at the speed
/// of the sail setting its helmsman gives (stopped by shallows); the players on its deck (standing, seated or at the
/// helm) are aboard, and it carries them.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    private static readonly List<Ship> s_currentShips = new List<Ship>();

    // The settings from full astern to full sail, and the speed of each (m/s).
    private static readonly Speed[] s_settings = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    private static readonly float[] s_speeds = { -2f, 0f, 2f, 5f, 8f };

    public BoxCollider m_floatCollider;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Speed m_speed = Speed.Stop;
    private readonly List<Player> m_players = new List<Player>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_currentShips.Add(this);
    }

    private void OnDestroy()
    {
        s_currentShips.Remove(this);
    }

    public static Ship GetLocalShip()
    {
        foreach (Ship ship in s_currentShips)
            if (ship.m_players.Contains(Player.m_localPlayer)) return ship;
        return null;
    }

    public Speed GetSpeedSetting() => m_speed;

    /// <summary>Speed along the ship's heading (negative astern).</summary>
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.velocity, transform.forward) : 0f;

    /// <summary>The helmsman's control: forward raises the sail a step, back lowers it (to astern).</summary>
    public void ApplyControlls(Vector3 dir)
    {
        int step = dir.z > 0.5f ? 1 : dir.z < -0.5f ? -1 : 0;
        int index = Mathf.Clamp(Array.IndexOf(s_settings, m_speed) + step, 0, s_settings.Length - 1);
        m_speed = s_settings[index];
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZoneSystem.instance == null) return;
        List<Player> aboard = Player.GetAllPlayers().FindAll(player => player.GetStandingOnShip() == this);
        Vector3 from = transform.position;
        Vector3 heading = transform.forward;
        heading.y = 0f;
        heading.Normalize();
        float speed = s_speeds[Array.IndexOf(s_settings, m_speed)];
        Vector3 to = from + heading * (speed * Time.fixedDeltaTime);
        float half = m_floatCollider != null ? m_floatCollider.size.z * 0.5f : 0f;
        if (!Afloat(to + heading * (Mathf.Sign(speed) * half))) to = from; // aground: the shallows stop it
        if (Afloat(to)) to.y = ZoneSystem.instance.m_waterLevel;
        transform.position = to;
        if (m_body != null) m_body.velocity = (to - from) / Time.fixedDeltaTime;
        foreach (Player player in aboard)
            if (!player.IsAttached()) player.transform.position += to - from; // the deck carries who stands on it
        m_players.Clear();
        m_players.AddRange(aboard);
    }

    /// <summary>Whether the water at the point is deeper than the keel.</summary>
    private bool Afloat(Vector3 point)
    {
        float keel = m_floatCollider != null ? m_floatCollider.center.y - m_floatCollider.size.y * 0.5f : 0f;
        return ZoneSystem.instance.GetGroundHeight(point) < ZoneSystem.instance.m_waterLevel + keel;
    }
}

/// <summary>A ship's helm: the player who uses it is attached there, aboard, and his controls work the sail.</summary>
public class ShipControlls : MonoBehaviour, Interactable
{
    public Ship m_ship;
    public Transform m_attachPoint;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_ship == null) return false;
        player.StartShipControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Cart: who is attached to it.</summary>
public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    public string m_name = "Wagon";
    public float m_detachDistance = 2f;

    private Character m_attachedTo;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_attachedTo == null) return;
        Vector3 behind = m_attachedTo.transform.position - m_attachedTo.transform.forward * m_detachDistance;
        transform.position = new Vector3(behind.x, transform.position.y, behind.z);
    }

    public bool IsAttached(Character character) => character != null && m_attachedTo == character;

    public bool IsAttached() => m_attachedTo != null;
}

/// <summary>Trader: goods with prices, lines.</summary>
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
    }

    public string m_name = "Haldor";

    public List<TradeItem> m_items = new List<TradeItem>();

    public EffectList m_randomTalkFX = new EffectList();

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
