/*
 * After either piece-list ordering (by usage or by material) fills its result for a tag, this
 * passes the table and the same output list to CustomPieceManager, so custom pieces can be
 * appended to whichever ordering is in use.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(ByUsagePieceList), "GetAvailablePiecesWithTag")]
    public static class ByUsagePieceList_Patch
    {
        public static void Postfix(PieceTable pieceTable, IList<Piece> resultOut)
        {
            CustomPieceManager.AddAvailableCustomPieces(pieceTable, resultOut);
        }
    }

    [HarmonyPatch(typeof(ByMaterialPieceList), "GetAvailablePiecesWithTag")]
    public static class ByMaterialPieceList_Patch
    {
        public static void Postfix(PieceTable pieceTable, IList<Piece> resultOut)
        {
            CustomPieceManager.AddAvailableCustomPieces(pieceTable, resultOut);
        }
    }
}
