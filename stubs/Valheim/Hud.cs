// Stand-in for the game's Hud and its build menu (BuildUi, ByUsagePieceList, ByMaterialPieceList): piece info and the piece list shown.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public TMP_Text m_pieceDescription;
    public GameObject[] m_requirementItems;
    public BuildUi m_buildUi = new BuildUi();

    // The description label and four requirement slots, each with a "res_amount" label.
    private void Awake()
    {
        instance = this;
        m_pieceDescription = NewLabel("PieceDescription", transform);
        m_requirementItems = new GameObject[4];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            var slot = new GameObject("res" + i);
            slot.transform.SetParent(transform, false);
            NewLabel("res_amount", slot.transform);
            slot.SetActive(false);
            m_requirementItems[i] = slot;
        }
    }

    private static TMP_Text NewLabel(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<TMP_Text>();
    }

    // The build hud follows the selected piece each frame.
    private void Update()
    {
        // Only the build piece info is refreshed each frame, while the game's Hud also updates
        // other widgets such as the health display.
        Player player = Player.m_localPlayer;
        Piece piece = player != null && player.InPlaceMode() ? player.m_buildPieces.GetSelectedPiece() : null;
        if (piece != null)
        {
            SetupPieceInfo(piece);
        }
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_buildUi.m_visible;
    }

    public void TogglePieceSelection()
    {
        if (m_buildUi.m_visible)
        {
            m_buildUi.CloseBuildMenu();
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || !player.InPlaceMode())
        {
            return;
        }
        player.UpdateAvailablePiecesList();
        m_buildUi.OpenBuildMenu(player.m_buildPieces);
    }

    public void SetupPieceInfo(Piece piece)
    {
        // Only the description and each requirement's amount are filled in, while the game's Hud
        // also shows each requirement's icon and name.
        m_pieceDescription.text = Localization.instance.Localize(piece.m_description);
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            bool used = i < piece.m_resources.Length && piece.m_resources[i].m_resItem != null;
            m_requirementItems[i].SetActive(used);
            if (used)
            {
                m_requirementItems[i].transform.Find("res_amount").GetComponent<TMP_Text>().text = piece.m_resources[i].m_amount.ToString();
            }
        }
    }

    // No stamina bar is drawn here.
    public void StaminaBarEmptyFlash()
    {
    }
}

public class BuildUi
{
    public bool m_visible;
    public PieceTable m_currentBuildTool;
    public bool m_byMaterial;
    // -1 lists every usage tag.
    public int m_selectedTag = -1;
    public ByUsagePieceList m_usageList = new ByUsagePieceList();
    public ByMaterialPieceList m_materialList = new ByMaterialPieceList();
    public List<Piece> m_shownPieces = new List<Piece>();
    public List<Piece> m_recentPieces = new List<Piece>();

    public void OpenBuildMenu(PieceTable buildTool)
    {
        m_currentBuildTool = buildTool;
        m_visible = true;
        UpdatePieceButtons();
    }

    public void CloseBuildMenu()
    {
        m_visible = false;
    }

    public void UpdatePieceButtons()
    {
        m_shownPieces.Clear();
        if (m_currentBuildTool == null)
        {
            return;
        }
        if (m_byMaterial)
        {
            m_materialList.GetAvailablePiecesWithTag(m_selectedTag, m_currentBuildTool, m_shownPieces);
        }
        else
        {
            m_usageList.GetAvailablePiecesWithTag(m_selectedTag, m_currentBuildTool, m_shownPieces);
        }
    }

    public void AddRecentPiece(Piece piece)
    {
        m_recentPieces.Remove(piece);
        m_recentPieces.Insert(0, piece);
    }
}

public class ByUsagePieceList
{
    // The table's available pieces in table order, those carrying the usage tag (all when tagId is negative).
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (GameObject prefab in pieceTable.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && pieceTable.m_availablePieces.Contains(piece) && (tagId < 0 || ((int)piece.m_usage & (1 << tagId)) != 0) && !resultOut.Contains(piece))
            {
                resultOut.Add(piece);
            }
        }
    }
}

public class ByMaterialPieceList
{
    // The table's available pieces in table order that use the tagId-th material met in that order (all when tagId is negative).
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        var materials = new List<string>();
        var available = new List<Piece>();
        foreach (GameObject prefab in pieceTable.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !pieceTable.m_availablePieces.Contains(piece))
            {
                continue;
            }
            available.Add(piece);
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem != null && !materials.Contains(req.m_resItem.m_itemData.m_shared.m_name))
                {
                    materials.Add(req.m_resItem.m_itemData.m_shared.m_name);
                }
            }
        }
        foreach (Piece piece in available)
        {
            bool usesMaterial = tagId >= 0 && tagId < materials.Count && System.Array.Exists(piece.m_resources,
                r => r.m_resItem != null && r.m_resItem.m_itemData.m_shared.m_name == materials[tagId]);
            if ((tagId < 0 || usesMaterial) && !resultOut.Contains(piece))
            {
                resultOut.Add(piece);
            }
        }
    }
}
