// Stand-in for the game itself: VisEquipment (what a character visibly wears and looks like, kept in its ZDO; no models are drawn),
// CharacterAnimEvent, FootStep, Ragdoll.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Records what a character wears and looks like as stable name hashes, with no models drawn,
/// unlike the game, which attaches item and body models. Each setter writes its value to the ZDO
/// when this instance owns it, and each frame a non-owner copies some of those values back.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    private static readonly int s_leftItemKey = "LeftItem".GetStableHashCode();
    private static readonly int s_rightItemKey = "RightItem".GetStableHashCode();
    private static readonly int s_chestItemKey = "ChestItem".GetStableHashCode();
    private static readonly int s_legItemKey = "LegItem".GetStableHashCode();
    private static readonly int s_helmetItemKey = "HelmetItem".GetStableHashCode();
    private static readonly int s_shoulderItemKey = "ShoulderItem".GetStableHashCode();
    private static readonly int s_utilityItemKey = "UtilityItem".GetStableHashCode();
    private static readonly int s_trinketItemKey = "TrinketItem".GetStableHashCode();
    private static readonly int s_leftBackItemKey = "LeftBackItem".GetStableHashCode();
    private static readonly int s_rightBackItemKey = "RightBackItem".GetStableHashCode();

    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;

    public GameObject[] m_models = new GameObject[0];
    public bool m_isPlayer;

    private ZNetView m_nview;
    private int m_leftItem;
    private int m_rightItem;
    private int m_chestItem;
    private int m_legItem;
    private int m_helmetItem;
    private int m_shoulderItem;
    private int m_utilityItem;
    private int m_trinketItem;
    private int m_beardItem;
    private int m_hairItem;
    private int m_leftBackItem;
    private int m_rightBackItem;
    private int m_leftItemVariant;
    private int m_shoulderItemVariant;
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_currentHelmetItemHash;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private int m_currentHairItemHash;
    private int m_currentBeardItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
    }

    private void Update()
    {
        UpdateVisuals();
    }

    private bool Valid() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;

    /// <summary>A remote character takes its equipment from the ZDO; helmet and hair changes go through SetHelmetEquipped.</summary>
    private void UpdateVisuals()
    {
        // Only helmet, hair, beard, chest, leg and model index are read back for a non-owner,
        // while the game also reads the hand, back, shoulder, utility and trinket slots and the
        // colours.
        if (Valid() && !m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            m_helmetItem = zdo.GetInt(s_helmetItemKey, 0);
            m_hairItem = zdo.GetInt(ZDOVars.s_hairItem, 0);
            m_beardItem = zdo.GetInt(ZDOVars.s_beardItem, 0);
            m_chestItem = zdo.GetInt(s_chestItemKey, 0);
            m_legItem = zdo.GetInt(s_legItemKey, 0);
            m_modelIndex = zdo.GetInt(ZDOVars.s_modelIndex, 0);
        }
        if (m_helmetItem != m_currentHelmetItemHash || m_hairItem != m_currentHairItemHash)
            SetHelmetEquipped(m_helmetItem, m_hairItem);
        if (m_beardItem != m_currentBeardItemHash) m_currentBeardItemHash = m_beardItem;
        if (m_chestItem != m_currentChestItemHash) m_currentChestItemHash = m_chestItem;
        if (m_legItem != m_currentLegItemHash) m_currentLegItemHash = m_legItem;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetHelmetEquipped(int hash, int hairHash)
    {
        // Only the two hashes are recorded here, while the game also attaches the helmet model and
        // changes the hair shown under it.
        if (m_currentHelmetItemHash == hash && m_currentHairItemHash == hairHash) return false;
        m_currentHelmetItemHash = hash;
        m_currentHairItemHash = hairHash;
        return true;
    }

    private void Store(int key, int value)
    {
        if (Valid() && m_nview.IsOwner()) m_nview.GetZDO().Set(key, value);
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void SetLeftItem(string name, int variant) => SetLeftItem(Hash(name), variant, 0);

    public void SetLeftItem(int hash, int variant, int quality)
    {
        m_leftItem = hash;
        m_leftItemVariant = variant;
        Store(s_leftItemKey, hash);
    }

    public void SetRightItem(string name) => SetRightItem(Hash(name));

    public void SetRightItem(int hash)
    {
        m_rightItem = hash;
        Store(s_rightItemKey, hash);
    }

    public void SetLeftBackItem(string name, int variant)
    {
        m_leftBackItem = Hash(name);
        Store(s_leftBackItemKey, m_leftBackItem);
    }

    public void SetRightBackItem(string name)
    {
        m_rightBackItem = Hash(name);
        Store(s_rightBackItemKey, m_rightBackItem);
    }

    public void SetChestItem(string name) => SetChestItem(Hash(name));

    public void SetChestItem(int hash)
    {
        m_chestItem = hash;
        Store(s_chestItemKey, hash);
    }

    public void SetLegItem(string name) => SetLegItem(Hash(name));

    public void SetLegItem(int hash)
    {
        m_legItem = hash;
        Store(s_legItemKey, hash);
    }

    public void SetHelmetItem(string name) => SetHelmetItem(Hash(name));

    public void SetHelmetItem(int hash)
    {
        m_helmetItem = hash;
        Store(s_helmetItemKey, hash);
    }

    public void SetShoulderItem(string name, int variant) => SetShoulderItem(Hash(name), variant, 0);

    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
        Store(s_shoulderItemKey, hash);
    }

    public void SetUtilityItem(string name)
    {
        m_utilityItem = Hash(name);
        Store(s_utilityItemKey, m_utilityItem);
    }

    public void SetTrinketItem(string name)
    {
        m_trinketItem = Hash(name);
        Store(s_trinketItemKey, m_trinketItem);
    }

    public void SetBeardItem(string name) => SetBeardItem(Hash(name));

    public void SetBeardItem(int hash)
    {
        m_beardItem = hash;
        Store(ZDOVars.s_beardItem, hash);
    }

    public void SetHairItem(string name) => SetHairItem(Hash(name));

    public void SetHairItem(int hash)
    {
        m_hairItem = hash;
        Store(ZDOVars.s_hairItem, hash);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        if (Valid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_skinColor, color);
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        if (Valid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_hairColor, color);
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        if (Valid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_modelIndex, index);
    }

    public int GetModelIndex() => Valid() ? m_nview.GetZDO().GetInt(ZDOVars.s_modelIndex, m_modelIndex) : m_modelIndex;
}

/// <summary>Character animation events (no animation here).</summary>
public class CharacterAnimEvent : MonoBehaviour
{
}

/// <summary>Footstep sounds and marks (silent here).</summary>
public class FootStep : MonoBehaviour
{
}
