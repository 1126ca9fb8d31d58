// Stand-in for the game's PieceTable: a build tool's pieces, which of them are available, and the selection.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public Piece m_selectedPiece;

    // Keeps the enabled pieces the player knows (all of them when costs are off) and, when asked, only those they can build now.
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_enabledPieces.Clear();
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        int categories = System.Enum.GetValues(typeof(Piece.PieceCategory)).Length;
        for (int i = 0; i < categories; i++)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            m_enabledPieces.Add(piece);
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name))
            {
                continue;
            }
            if (hideUnavailable && !noPlacementCost && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                continue;
            }
            m_availablePieces.Add(piece);
            m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }

    public GameObject GetSelectedPrefab()
    {
        return m_selectedPiece != null ? m_selectedPiece.gameObject : null;
    }
}
