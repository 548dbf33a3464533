// Stand-in for the game itself: Ship and Vagon (vehicles; nothing floats or is pulled here), Trader (a vendor with its stock).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ship: speed setting; nothing sails here.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public float m_minWaterImpactForce = 2.5f;
    public float m_minWaterImpactInterval = 2f;
    public float m_upsideDownDmgInterval = 1f;
    public float m_upsideDownDmg = 20f;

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

    public void SetSpeed(Speed speed) => m_speed = speed;

    public float GetSpeed() => 0f;

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    public bool IsPlayerInBoat(long playerID)
    {
        foreach (Player player in m_players)
            if (player.GetPlayerID() == playerID) return true;
        return false;
    }

    public bool HasPlayerOnboard() => m_players.Count > 0;

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public void AddPlayer(Player player)
    {
        if (!m_players.Contains(player)) m_players.Add(player);
    }

    public void RemovePlayer(Player player) => m_players.Remove(player);
}

/// <summary>Ship controls.</summary>
public class ShipControlls : MonoBehaviour
{
    public string m_hoverText = "";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
}

/// <summary>Cart: who is attached to it.</summary>
public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    public Transform m_attachPoint;
    public string m_name = "Wagon";
    public float m_detachDistance = 2f;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public Container m_container;
    public Transform m_lineAttachPoints0;
    public Transform m_lineAttachPoints1;
    public Vector3 m_lineAttachOffset = new Vector3(0f, 1f, 0f);
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;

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

    public void AttachTo(Character character) => m_attachedTo = character;

    public void Detach() => m_attachedTo = null;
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
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> items = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
                items.Add(item);
        return items;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
