/*
 * Runs before the build UI refreshes its piece buttons and applies the same hoe/non-hoe split to
 * the tool the UI is showing. Hoe tables get custom pieces initialised and made available, and
 * other tables lose them, so the buttons match the tool.
 */
using HarmonyLib;
using UnityEngine;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches
{
    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    public static class BuildUi_UpdatePieceButtons_Patch
    {
        public static void Prefix(BuildUi __instance)
        {
            if (__instance != null && __instance.m_currentBuildTool != null)
            {
                if (CustomPieceManager.IsHoePieceTable(__instance.m_currentBuildTool))
                {
                    CustomPieceManager.TryInitPieces(__instance.m_currentBuildTool);
                    CustomPieceManager.EnsureAvailable(__instance.m_currentBuildTool);
                }
                else
                {
                    CustomPieceManager.RemoveCustomPiecesFrom(__instance.m_currentBuildTool);
                }
            }
        }
    }
}
