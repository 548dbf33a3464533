// Stand-in for the game itself: Player (the local player, the list of players, messages to standard output, building, emotes,
// a ship's helm).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits,
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_playerNameKey = "playerName".GetStableHashCode();

    public float m_maxCarryWeight = 300f;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private PieceTable m_buildPieces;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private bool m_noPlacementCost;
    private string m_emoteState = "";
    private bool m_teleporting;
    private ShipControlls m_shipControl;
    private Skills m_skills;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_faction = Faction.Players;
        m_inventory.m_onChanged += UpdateKnownRecipesList;
        if (m_nview != null && m_nview.IsValid())
        {
            m_playerID = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
            if (m_playerID == 0L)
            {
                m_playerID = Math.Abs(DateTime.Now.Ticks) % 1000000000000L + 1L;
                m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The player entered the world: the local one becomes Player.m_localPlayer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(s_playerNameKey, name);
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_playerNameKey, "Viking") : "Viking";

    public override string GetHoverName() => GetPlayerName();

    // ---------- player list ----------

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
            if (player.GetPlayerID() == playerID) return player;
        return null;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = float.MaxValue;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best && distance < maxRange)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    // ---------- messages ----------

    /// <summary>A message to the player: printed to standard output.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (m_nview == null || !m_nview.IsValid() || this != m_localPlayer) return;
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        System.Console.WriteLine("[" + type + "] " + text + (amount > 1 ? " x" + amount : ""));
    }

    /// <summary>
    /// Only records the name, unlike the game, which shows the tutorial to the player.
    /// </summary>
    public void ShowTutorial(string name, bool force = false) => m_shownTutorials.Add(name);

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    // ---------- controls ----------

    /// <summary>Controls: direction, running, attacking.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_shipControl != null)
        {
            // at the helm the controls work the sail
            m_shipControl.m_ship.ApplyControlls(movedir);
            movedir = Vector3.zero;
        }
        // block, blockHold, autoRun and dodge are ignored here, unlike the game, where they drive
        // blocking, auto-running and dodging.
        SetMoveDir(movedir);
        SetRun(run);
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump) Jump();
        if (attack || attackHold) StartAttack(null, false);
        if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    public override bool IsCrouching() => m_crouchToggled;

    /// <summary>Takes a ship's helm: attached there, aboard.</summary>
    public void StartShipControl(ShipControlls shipControl)
    {
        AttachStart(shipControl.m_attachPoint, shipControl.m_ship.gameObject, false, false, true, "attach_ship", Vector3.zero);
        m_shipControl = shipControl;
    }

    public override void AttachStop()
    {
        base.AttachStop();
        m_shipControl = null;
    }

    /// <summary>Interacts with an object: the first Interactable on it or its parents.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack()) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        interactable.Interact(this, hold, alt);
    }

    /// <summary>For the host: the player presses "use" on an object.</summary>
    public void InteractWith(GameObject go, bool hold = false, bool alt = false) => Interact(go, hold, alt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack()) return false;
        m_emoteState = emote;
        return true;
    }

    private void StopEmote() => m_emoteState = "";

    public override bool InEmote() => m_emoteState.Length > 0;

    public override bool IsTeleporting() => m_teleporting;

    public bool IsSleeping() => m_attached && m_attachPoint != null && m_attachPoint.GetComponentInParent<Bed>() != null;

    /// <summary>
    /// Always false here, unlike the game, where a debug fly mode can be switched on.
    /// </summary>
    public bool InDebugFlyMode() => false;

    /// <summary>
    /// Moves the player at once and always succeeds, unlike the game, which runs a teleport over
    /// time while IsTeleporting reports true.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);

    /// <summary>
    /// A fixed field here, without the carry-weight bonuses from status effects that the game adds.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>
    /// Only marks the death, prints it and raises m_onDeath, whereas the game also leaves a
    /// tombstone holding the player's items.
    /// </summary>
    protected override void OnDeath()
    {
        m_dead = true;
        System.Console.WriteLine("[Valheim] " + GetPlayerName() + " died");
        m_onDeath?.Invoke();
    }

    // ---------- building ----------

    public void SetBuildPieces(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateKnownRecipesList();
    }

    public PieceTable GetBuildPieces() => m_buildPieces;

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || piece == null) return;
        m_buildPieces.SetSelected(piece);
        SetupPlacementGhost();
    }

    public bool PlacementCostDisabled => m_noPlacementCost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        bool disabled = ZNetView.m_forceDisableInit, noTerrain = TerrainOp.m_forceDisableTerrainOps;
        ZNetView.m_forceDisableInit = true; // the ghost is no networked object: no ZDO
        TerrainOp.m_forceDisableTerrainOps = true; // nor does it till or dig
        m_placementGhost = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        ZNetView.m_forceDisableInit = disabled;
        TerrainOp.m_forceDisableTerrainOps = noTerrain;
        m_placementGhost.name = piece.gameObject.name;
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true))
            part.gameObject.layer = LayerMask.NameToLayer("ghost"); // searches for pieces don't find the ghost
        m_placementGhost.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        // Every ghost position counts as valid here, unlike the game, which checks ground, space,
        // biome and build zones, as the PlacementStatus values list.
        m_placementStatus = PlacementStatus.Valid;
    }

    /// <summary>Places the selected piece in front of the player (for the host and tests).</summary>
    public Piece PlaceSelectedPiece()
    {
        Piece piece = GetSelectedPiece();
        if (piece == null) return null;
        if (m_placementGhost == null) SetupPlacementGhost();
        UpdatePlacementGhost(false);
        return m_placementStatus == PlacementStatus.Valid ? TryPlacePieceAt(piece) : null;
    }

    private Piece TryPlacePieceAt(Piece piece)
    {
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        s_lastPlaced = null;
        s_placeAt = pos;
        s_placeRot = rot;
        return TryPlacePiece(piece) ? s_lastPlaced : null;
    }

    private static Piece s_lastPlaced;
    private static Vector3 s_placeAt;
    private static Quaternion s_placeRot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : s_placeAt;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : s_placeRot;
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0, -1);
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
        placed.m_placeEffect.Create(pos, rot, go.transform);
        s_lastPlaced = placed;
        return true;
    }

    /// <summary>For the host: the player, hammer in hand, removes the piece he aims at; its resources come back.</summary>
    public bool RemovePiece(Piece piece)
    {
        if (piece == null || !CheckCanRemovePiece(piece)) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>Whether the piece may be removed: here always (no station is needed, as for placing).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private bool CheckCanRemovePiece(Piece piece) => true;

    /// <summary>
    /// Only the materials in the inventory are counted, whereas the game also requires the piece's
    /// crafting station nearby.
    /// </summary>
    public bool HaveRequirements(Piece piece)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---------- known recipes ----------

    /// <summary>Known are the hammer's pieces whose materials the player has held.</summary>
    private void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        PieceTable table = m_buildPieces;
        if (table == null && ObjectDB.instance != null)
        {
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }
        if (table == null) return;
        foreach (GameObject prefab in table.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            bool known = true;
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement.m_resItem != null && !m_knownMaterial.Contains(requirement.m_resItem.m_itemData.m_shared.m_name)) known = false;
            if (known) m_knownRecipes.Add(piece.m_name);
        }
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
}
