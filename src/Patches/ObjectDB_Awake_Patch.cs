/*
 * After ObjectDB.Awake, this patch resolves clashes with other hoe mods, puts stored piece
 * requirements back, and clears the saved amounts. It then adds the custom pieces to the Hoe's
 * build table and raises zero seed costs on the Cultivator's plant pieces. Requirements are
 * restored before the saved amounts are cleared, so the originals are written back before the
 * stored copies are dropped. The CopyOtherDB and equipment patches reuse the public helpers.
 */
using HarmonyLib;
using SmarterHoe.Compatibility;
using SmarterHoe.CustomPieces;
using UnityEngine;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
public static class ObjectDB_Awake_Patch
{
    public static void Postfix(ObjectDB __instance)
    {
        ModCompatibilityManager.DetectAndResolveConflictingHoeMods(Plugin.HarmonyInstance);
        Plugin.RestoreOriginalPieceRequirements();
        Plugin.ClearOriginalAmounts();
        TryInjectFromObjectDB(__instance);
        SanitizePlantPieces(__instance);
    }

    public static void TryInjectFromObjectDB(ObjectDB db)
    {
        if (db == null) return;
        // When the "Hoe" prefab, its ItemDrop or its build table is missing, no pieces are added.
        GameObject hoePrefab = db.GetItemPrefab("Hoe");
        if (hoePrefab != null)
        {
            ItemDrop drop = hoePrefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_buildPieces != null)
            {
                CustomPieceManager.TryInitPieces(drop.m_itemData.m_shared.m_buildPieces);
            }
        }
    }

    public static void SanitizePlantPieces(ObjectDB db)
    {
        if (db == null) return;
        GameObject cultivatorPrefab = db.GetItemPrefab("Cultivator");
        if (cultivatorPrefab != null)
        {
            ItemDrop drop = cultivatorPrefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_buildPieces != null)
            {
                SanitizePieceTable(drop.m_itemData.m_shared.m_buildPieces);
            }
        }
    }

    /// <summary>
    /// Checks each piece in the table, skips null entries and pieces without a Plant component, and
    /// passes plant pieces on for the seed check.
    /// </summary>
    public static void SanitizePieceTable(PieceTable pieceTable)
    {
        if (pieceTable == null || pieceTable.m_pieces == null) return;
        for (int i = 0; i < pieceTable.m_pieces.Count; i++)
        {
            GameObject pieceObj = pieceTable.m_pieces[i];
            if (pieceObj == null) continue;
            Piece p = pieceObj.GetComponent<Piece>();
            if (p != null)
            {
                Plant plant = p.GetComponent<Plant>();
                if (plant != null)
                {
                    SanitizePieceRequirement(p);
                }
            }
        }
    }

    /// <summary>
    /// Only the first resource is checked. A seed amount of 0 or less becomes 1, and a positive
    /// amount such as 3 is left alone.
    /// </summary>
    private static void SanitizePieceRequirement(Piece p)
    {
        if (p == null || p.m_resources == null || p.m_resources.Length == 0 || p.m_resources[0] == null) return;
        var req = p.m_resources[0];
        if (Plugin.IsSeedResource(req, p))
        {
            if (req.m_amount <= 0)
            {
                Plugin.LogDebugAction($"Sanitizing seed requirement for '{p.name}' from {req.m_amount} to 1");
                req.m_amount = 1;
            }
        }
    }
}
