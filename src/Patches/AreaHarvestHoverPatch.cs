/*
 * Harmony postfixes on the hover text of both Pickable and PickableItem append one line
 * advertising the Shift+key area harvest and its radius. Both postfixes apply the same gates in
 * the same order: the feature must be on, the object must still be pickable, the vanilla text must
 * be non-empty, and, when configured, the local player must hold a farming tool.
 */
using HarmonyLib;
using UnityEngine;
using SmarterHoe.I18n;

namespace SmarterHoe.Patches
{
    /// <summary>
    /// Appends the 'Shift+[key] Harvest in Range' hover text hint to all harvestable objects.
    /// </summary>
    [HarmonyPatch]
    public static class AreaHarvestHoverPatch
    {
        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        [HarmonyPostfix]
        public static void Pickable_GetHoverText_Postfix(Pickable __instance, ref string __result)
        {
            if (!Plugin.AreaHarvestEnabled) return;
            // Pickable also has to pass CanBePicked, while the PickableItem version below checks
            // only m_picked.
            if (__instance == null || !__instance.CanBePicked() || __instance.m_picked) return;
            // An empty result means vanilla showed no hover text, so no hint is added to it.
            if (string.IsNullOrEmpty(__result)) return;

            if (Plugin.HarvestRequiresFarmingTool && !Plugin.IsFarmingToolEquipped(Player.m_localPlayer))
            {
                return;
            }

            // The F0 format rounds the radius to a whole number, so a radius of 7.6 shows as "8m".
            __result += $"\n[<color=#88FFFF>Shift+{Plugin.AreaHarvestKey}</color>] {HoeLocalization.Localize("Harvest in Range")} ({Plugin.AreaHarvestRadius:F0}m)";
        }

        [HarmonyPatch(typeof(PickableItem), "GetHoverText")]
        [HarmonyPostfix]
        public static void PickableItem_GetHoverText_Postfix(PickableItem __instance, ref string __result)
        {
            if (!Plugin.AreaHarvestEnabled) return;
            if (__instance == null || __instance.m_picked) return;
            if (string.IsNullOrEmpty(__result)) return;

            if (Plugin.HarvestRequiresFarmingTool && !Plugin.IsFarmingToolEquipped(Player.m_localPlayer))
            {
                return;
            }

            __result += $"\n[<color=#88FFFF>Shift+{Plugin.AreaHarvestKey}</color>] {HoeLocalization.Localize("Harvest in Range")} ({Plugin.AreaHarvestRadius:F0}m)";
        }
    }
}
