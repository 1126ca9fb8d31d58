// Stand-in for the game's Player: stamina, known recipes and biomes, and place mode (ghost at the camera's aim point, click to build).
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        ExtensionMissingStation,
        PrivateZone,
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
    }

    public static Player m_localPlayer;

    public long m_playerID = 1;
    public float m_stamina = 100f;
    public bool m_noPlacementCost;
    public bool m_inCutscene;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownBiome = new HashSet<string>();

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public float m_maxPlaceDistance = 8f;
    public int m_placeRayMask;
    public float m_placePressedTime = -9999f;
    public float m_lastToolUseTime;
    public GameObject m_hovering;

    // Whether the last PlacePiece call built its piece.
    private bool m_placed;

    // The selected piece the current ghost was made from.
    private Piece m_ghostPiece;

    private void Awake()
    {
        m_localPlayer = this;
        m_placeRayMask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        if (this != m_localPlayer || IsDead())
        {
            return;
        }
        UpdateHover();
        Heightmap.Biome biome = GetCurrentBiome();
        if (biome != Heightmap.Biome.None)
        {
            m_knownBiome.Add(biome.ToString());
        }
        if (InPlaceMode())
        {
            Piece selected = m_buildPieces.GetSelectedPiece();
            if (selected != m_ghostPiece || (selected != null && m_placementGhost == null))
            {
                SetupPlacementGhost();
            }
            UpdatePlacementGhost(false);
            UpdatePlacement(!Hud.IsPieceSelectionVisible(), Time.deltaTime);
        }
    }

    private static Camera GetCamera()
    {
        return GameCamera.instance != null ? GameCamera.instance.m_camera : Camera.main;
    }

    // Whatever the camera looks at, unless it is the ground; ghosts and characters are looked through.
    private void UpdateHover()
    {
        m_hovering = null;
        Camera cam = GetCamera();
        if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, ~LayerMask.GetMask("ghost", "character"))
            && !(hit.collider is HeightmapCollider))
        {
            m_hovering = hit.collider.gameObject;
        }
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public bool InCutscene()
    {
        return m_inCutscene;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        return hm != null ? hm.GetBiome(transform.position) : Heightmap.Biome.None;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public void UseStamina(float amount)
    {
        m_stamina = Mathf.Max(0f, m_stamina - amount);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer)
        {
            return;
        }
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
        else
        {
            System.Console.WriteLine("[HUD] " + Localization.instance.Localize(msg));
        }
    }

    public void FaceLookDirection()
    {
        Camera cam = GetCamera();
        if (cam == null)
        {
            return;
        }
        Vector3 forward = cam.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        }
    }

    public override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (buildPieces != null)
        {
            UpdateAvailablePiecesList();
        }
        else if (Hud.IsPieceSelectionVisible())
        {
            Hud.instance.TogglePieceSelection();
        }
        SetupPlacementGhost();
    }

    public void UpdateAvailablePiecesList()
    {
        UpdateKnownRecipesList();
        m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, NoCostCheat());
    }

    // Items carried become known materials; a piece is known once all its materials are.
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
        var tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
        {
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null && HaveRequirements(piece, RequirementMode.IsKnown))
                {
                    m_knownRecipes.Add(piece.m_name);
                }
            }
        }
    }

    // A copy of the selected piece that shows where it would go; it never edits the terrain or joins the network.
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        m_ghostPiece = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (m_ghostPiece == null)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        TerrainOp.m_forceDisableTerrainOps = true;
        try
        {
            m_placementGhost = Object.Instantiate(m_ghostPiece.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
            TerrainOp.m_forceDisableTerrainOps = false;
        }
        m_placementGhost.name = m_ghostPiece.name;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = ghostLayer;
        }
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true))
        {
            c.enabled = false;
        }
    }

    // Puts the ghost where the camera's ray meets the world within reach, turned by the place rotation.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        Camera cam = GetCamera();
        if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, m_placeRayMask)
            || Vector3.Distance(transform.position, hit.point) > m_maxPlaceDistance)
        {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = hit.point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);

        Piece piece = m_placementGhost.GetComponent<Piece>();
        m_placementStatus = PlacementStatus.Valid;
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, hit.point))
        {
            m_placementStatus = PlacementStatus.ExtensionMissingStation;
        }
        if (!PrivateArea.CheckAccess(hit.point, 0f, flashGuardStone, false))
        {
            m_placementStatus = PlacementStatus.PrivateZone;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // The ghost isn't tinted here; m_placementStatus holds the verdict.
    public void SetPlacementGhostValid(bool valid)
    {
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput)
        {
            return;
        }
        float scroll = ZInput.GetMouseScrollWheel();
        if (scroll != 0f && CanRotatePiece())
        {
            m_placeRotation += scroll > 0f ? 1 : -1;
        }
        if (Input.GetMouseButtonDown(0))
        {
            m_placePressedTime = Time.time;
            Piece piece = m_buildPieces.GetSelectedPiece();
            if (piece != null && TryPlacePiece(piece))
            {
                m_lastToolUseTime = Time.time;
            }
        }
    }

    public bool CanRotatePiece()
    {
        Piece piece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        return piece != null && piece.m_canRotate;
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementGhost == null || !m_placementGhost.activeSelf)
        {
            return false;
        }
        if (m_placementStatus == PlacementStatus.PrivateZone)
        {
            Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!HaveStamina())
        {
            Hud.instance?.StaminaBarEmptyFlash();
            Message(MessageHud.MessageType.Center, "$hud_nostamina");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        m_placed = false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, NoCostCheat());
        // Paid after the piece was built, unless the no-cost cheat is on; a placement its patches
        // refused or took over costs nothing here.
        if (m_placed && !NoCostCheat())
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
            UseStamina(GetBuildStamina());
        }
        return true;
    }

    // Builds the piece; its terrain op or modifier wakes inside Instantiate.
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        m_placed = true;
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed != null ? placed.GetComponent<Piece>() : null;
        if (placedPiece != null)
        {
            placedPiece.SetCreator(GetPlayerID(), UserInfo.GetLocalUser().UserId);
        }
        piece.m_placeEffect?.Create(pos, rot);
        ItemDrop.ItemData tool = GetRightItem();
        if (doAttack)
        {
            m_zanim.SetTrigger(tool?.m_shared.m_attack?.m_attackAnimation ?? "attack");
        }
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))
                {
                    return false;
                }
            }
            return true;
        }
        if (m_noPlacementCost)
        {
            return true;
        }
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
        {
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem != null)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount * multiplier, itemQuality);
            }
        }
    }

    public float GetBuildStamina()
    {
        ItemDrop.ItemData tool = GetRightItem();
        return tool != null && tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackStamina : 0f;
    }
}
