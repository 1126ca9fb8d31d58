/*
 * When a new placement ghost is set up for the local player with the hoe or cultivator, this runs
 * HoePlacementPatch.Execute at once, so the new ghost is cached and styled right away.
 */
using HarmonyLib;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
public static class Player_SetupPlacementGhost_Patch
{
    public static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer && 
            (Plugin.IsHoeEquipped(__instance) || Plugin.IsCultivatorActive(__instance)))
        {
            HoePlacementPatch.Execute(__instance);
        }
    }
}
