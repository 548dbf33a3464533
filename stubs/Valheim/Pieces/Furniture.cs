// Stand-in for the game itself: Bed, Chair, Door, Sign, ItemStand, Ladder, TeleportWorld/Teleport — furniture pieces whose state
// lives in their ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Bed: owner in the ZDO, spawn point, sleeping.</summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_ownerNameKey = "ownerName".GetStableHashCode();

    public Transform m_spawnPoint;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_spawnPoint == null) m_spawnPoint = transform;
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_ownerNameKey, "") : "";

    public bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();

    private void SetOwner(long uid, string name) => RPC_SetOwner(0L, uid, name);

    private void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(s_ownerNameKey, name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text = owner.Length > 0 ? owner : "$piece_bed_unclaimed";
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
    }

    public string GetHoverName() => Localization.instance.Localize("$piece_bed");

    /// <summary>A player claims an unowned bed; on their own bed they lie down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = human as Player;
        if (player == null) return false;
        if (GetOwner() == 0L)
        {
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        // Unlike the game, lying down here does not check for a fire, a roof, wetness or nearby
        // enemies.
        if (IsMine())
        {
            player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Chair, bench, throne: the point to sit at.</summary>
public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    private void Awake()
    {
        if (m_attachPoint == null) m_attachPoint = transform;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;

    /// <summary>
    /// Unlike the game, which refuses when the character is farther away than m_useDistance, this
    /// stub never reads that distance.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        human.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Door: state in the ZDO (0 closed, 1/-1 open).</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;

    /// <summary>
    /// Unlike the game, which checks ward access before opening when this flag is set, this stub
    /// never reads the flag.
    /// </summary>
    public bool m_checkGuardStone = true;

    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;

    public bool IsOpen() => GetState() != 0;

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = GetState();
        int next = state == 0 ? (forward ? 1 : -1) : 0;
        if (m_canNotBeClosed && state != 0) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, next);
        SetState(next);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetState(int state)
    {
        (state != 0 ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_keyItem != null && character.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0)
        {
            m_lockedEffects.Create(transform.position, transform.rotation);
            return true;
        }
        Vector3 toUser = character.transform.position - transform.position;
        RPC_UseDoor(0L, Vector3.Dot(transform.forward, toUser) < 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsOpen() ? "$piece_door_close" : "$piece_door_open"));

    public string GetHoverName() => m_name;
}

/// <summary>Sign: text in the ZDO.</summary>
public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public TMPro.TextMeshProUGUI m_textWidget;
    public string m_name = "sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (text.Length > m_characterLimit) text = text.Substring(0, m_characterLimit);
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        if (m_textWidget != null) m_textWidget.text = text;
    }

    public string GetHoverText() => "\"" + GetText() + "\"\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Item stand: the item's prefab name in the ZDO.</summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_itemKey = "item".GetStableHashCode();

    public ZNetView m_netViewOverride;
    public string m_name = "";

    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;

    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

    public EffectList m_effects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
    }

    public bool HaveAttachment() => GetAttachedItem().Length > 0;

    public string GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_itemKey, "") : "";

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null) return false;
        if (m_supportedTypes.Count > 0 && !m_supportedTypes.Contains(item.m_shared.m_itemType)) return false;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item)) return false;
        m_nview.GetZDO().Set(s_itemKey, item.m_dropPrefab.name);
        user.UnequipItem(item);
        user.GetInventory().RemoveOneItem(item);
        m_effects.Create(transform.position, transform.rotation);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem());
        if (prefab != null) Instantiate(prefab, m_dropSpawnPoint != null ? m_dropSpawnPoint.position : transform.position + Vector3.up, Quaternion.identity);
        m_nview.GetZDO().Set(s_itemKey, "");
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

/// <summary>Ladder: the point it takes you to.</summary>
public class Ladder : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_targetPos;
    public string m_name = "Ladder";

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPos == null) return false;
        character.transform.position = m_targetPos.position;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Portal: linked to another portal with the same tag.</summary>
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    private static readonly int s_tagKey = "tag".GetStableHashCode();
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();

    public float m_exitDistance = 1f;
    public Transform m_proximityRoot;

    private ZNetView m_nview;

    private void Awake()
    {
        s_portals.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_proximityRoot == null) m_proximityRoot = transform;
    }

    private void OnDestroy()
    {
        s_portals.Remove(this);
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tagKey, "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_tagKey, text);
    }

    private TeleportWorld FindTarget()
    {
        string tag = GetText();
        foreach (TeleportWorld portal in s_portals)
            if (portal != this && portal.GetText() == tag) return portal;
        return null;
    }

    public void Teleport(Player player)
    {
        // Unlike the game, the player's inventory is not checked for items that may not be
        // teleported.
        TeleportWorld target = FindTarget();
        if (target == null || player == null) return;
        player.TeleportTo(target.transform.position + target.transform.forward * m_exitDistance + Vector3.up, target.transform.rotation, true);
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_portal \"" + GetText() + "\"");

    public string GetHoverName() => "Teleport";

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A teleport point into a dungeon and back.</summary>
public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";

    public Teleport m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        Player player = character as Player;
        if (player != null) player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_hoverText);

    public string GetHoverName() => "";
}
