/*
 * After UpdatePlacement, runs HoePlacementPatch.Execute for the local player holding the hoe or
 * cultivator. It does so only if Execute has not already run this frame and the piece selection
 * panel is closed.
 */
using HarmonyLib;
using UnityEngine;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(Player), "UpdatePlacement")]
public static class Player_UpdatePlacement_Fallback_Patch
{
    public static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer && 
            HoePlacementPatch.LastUpdateFrame != Time.frameCount && 
            !Hud.IsPieceSelectionVisible())
        {
            if (Plugin.IsHoeEquipped(__instance) || Plugin.IsCultivatorActive(__instance))
            {
                HoePlacementPatch.Execute(__instance);
            }
        }
    }
}
