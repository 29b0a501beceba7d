// Stand-in for the game's Player: the local player (id, name, god/ghost modes, tutorials, building).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 8f;
    public float m_maxInteractDistance = 5f;
    public float m_placeDelay = 0.4f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private long m_playerID;
    private string m_playerName = "Player";
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_noPlacementCost;
    private float m_lookPitch;
    private int m_placeRotation;
    private float m_placePressedTime = -1000f;
    private int m_placeRayMask;
    private int m_removeRayMask;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    // A player's body armour: the armour of the worn pieces (chest, legs, helmet, shoulders) added up.
    public override float GetBodyArmor()
    {
        float armor = 0f;
        if (m_chestItem != null) armor += m_chestItem.GetArmor();
        if (m_legItem != null) armor += m_legItem.GetArmor();
        if (m_helmetItem != null) armor += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armor += m_shoulderItem.GetArmor();
        return armor;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        // A player built from a ZDO that another computer made takes the id and name kept there.
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_playerID = zdo.GetLong(ZDOVars.s_playerID, m_playerID);
            m_playerName = zdo.GetString(ZDOVars.s_playerName, m_playerName);
        }
        if (m_playerID == 0L) m_playerID = Utils.GenerateUID();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    // The local player's placing: the outline of the chosen piece where they aim.
    protected virtual void Update()
    {
        if (this == m_localPlayer) UpdatePlacementGhost(false);
    }

    /// <summary>The player looks by yaw and pitch (the mouse look): the eye is turned by both.</summary>
    public override void UpdateEyeRotation()
    {
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    /// <summary>Looking a way sets the yaw and pitch that make it.</summary>
    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        dir = dir.normalized;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.0001f) m_lookYaw = Quaternion.LookRotation(flat.normalized);
        m_lookPitch = -Mathf.Atan2(dir.y, flat.magnitude) * Mathf.Rad2Deg;
        UpdateEyeRotation();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Makes this the local player, with that name.</summary>
    internal void SetLocalPlayer(string name)
    {
        m_localPlayer = this;
        if (!string.IsNullOrEmpty(name)) m_playerName = name;
    }

    /// <summary>Called once the player has been put into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSpawned()
    {
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
            if (player.GetPlayerID() == playerID) return player;
        return null;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public override bool IsPlayer() => true;

    public override bool InGodMode() => m_godMode;

    public void SetGodMode(bool godMode) => m_godMode = godMode;

    public bool InGhostMode() => m_ghostMode;

    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool InCutscene() => false;

    public bool InPlaceMode() => m_buildPieces != null;

    // A tool in the right hand that builds (a hammer, a hoe...) is placing with its pieces; anything else isn't.
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        m_buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
    }

    public GameObject GetHoverObject() => m_hovering;

    public Piece GetSelectedPiece() => m_selectedPiece;

    // True when the piece is now the one chosen.
    public bool SetSelectedPiece(Piece piece) { m_selectedPiece = piece; return piece != null; }

    /// <summary>Shows a line on the message hud (printed to standard output).</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool useLocalization = true)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else MessageHud.Print(type, msg);
    }

    public bool InDodge() => false;

    /// <summary>The player is never asleep here (no bed sleeping is run).</summary>
    public bool IsSleeping() => false;

    /// <summary>Takes that many of the item out of the inventory and drops them in front of the player.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = Mathf.Min(amount, item.m_stack);
        if (!inventory.RemoveItem(item, dropped.m_stack)) return false;
        ItemDrop.DropItem(dropped, dropped.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSeenTutorial(string name)
    {
        if (!string.IsNullOrEmpty(name)) m_shownTutorials.Add(name);
    }

    /// <summary>Hands the tutorial text to the raven once, unless seen already.</summary>
    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force) return;
        Tutorial.instance?.ShowText(name, force);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>Whether the inventory holds every resource of the piece (or nothing is needed with the cheat).</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name) || m_noPlacementCost;
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req?.m_resItem == null) continue;
            if (GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req?.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel);
            if (amount > 0) GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    /// <summary>Builds a copy of the piece there, marked as this player's.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool ignoreCost = false)
    {
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed?.SetCreator(GetPlayerID(), default(Splatform.PlatformUserID));
        go.GetComponent<WearNTear>()?.OnPlaced();
        return go;
    }

    /// <summary>Places the piece at the placement ghost when the ghost stands valid, paying its cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!m_noPlacementCost && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            ConsumeResources(piece.m_resources, 0);
        return true;
    }

    /// <summary>Takes down the hovered piece, when it may be removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !piece.CanBeRemoved()) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else ZNetScene.instance?.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>Uses what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return;
        Interactable usable = go.GetComponentInParent<Interactable>();
        usable?.Interact(this, hold, alt);
    }

    // The outline of the chosen piece stands where the camera's ray meets the ground or a piece within reach of the
    // eye, turned by the placing rotation; out of reach it is hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_selectedPiece == null || !InPlaceMode())
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != m_selectedPiece.gameObject.name) SetupPlacementGhost();
        if (PieceRayTest(out Vector3 point))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = point;
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
            m_placementStatus = PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // A copy of the chosen piece with no ZDO of its own, on the ghost layer.
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(m_selectedPiece.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = m_selectedPiece.gameObject.name;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghostLayer;
    }

    private bool PieceRayTest(out Vector3 point)
    {
        point = Vector3.zero;
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (camera == null || !Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, m_placeRayMask)) return false;
        if (Vector3.Distance(GetEyePoint(), hit.point) >= m_maxPlaceDistance) return false;
        point = hit.point;
        return true;
    }

    private void SetPlacementGhostValid(bool valid)
    {
    }

    private void UpdateAvailablePiecesList()
    {
        m_buildPieces?.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    private bool TakeInput() => true;

    /// <summary>The prefab of the tombstone a dead player leaves.</summary>
    public GameObject m_tombstone;
}
