/*
 * After equipment setup for the local player, this patch adds the custom pieces and makes them
 * available when the build table belongs to the hoe. For any other table it removes them. In both
 * cases it raises zero seed costs of plant pieces in that table.
 */
using HarmonyLib;
using SmarterHoe.CustomPieces;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
public static class Humanoid_SetupEquipment_Patch
{
    public static void Postfix(Humanoid __instance)
    {
        if (__instance is Player player && player == Player.m_localPlayer && player.m_buildPieces != null)
        {
            if (CustomPieceManager.IsHoePieceTable(player.m_buildPieces))
            {
                CustomPieceManager.TryInitPieces(player.m_buildPieces);
                CustomPieceManager.EnsureAvailable(player.m_buildPieces);
            }
            else
            {
                CustomPieceManager.RemoveCustomPiecesFrom(player.m_buildPieces);
            }
            ObjectDB_Awake_Patch.SanitizePieceTable(player.m_buildPieces);
        }
    }
}
