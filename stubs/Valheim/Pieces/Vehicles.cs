// Stand-in for the game itself: Ship and Vagon (vehicles; nothing floats or is pulled here), Trader (a vendor with its stock).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ship: speed setting; nothing sails here.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public BoxCollider m_floatCollider;

    private ZNetView m_nview;
    private Speed m_speed = Speed.Stop;
    private readonly List<Player> m_players = new List<Player>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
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

    public float GetSpeed() => 0f;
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
