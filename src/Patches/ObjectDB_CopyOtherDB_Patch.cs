/*
 * Repeats the ObjectDB.Awake steps in the same order after CopyOtherDB, so a database filled by
 * copying gets the same conflict check, requirement reset, hoe pieces and seed-cost fixes.
 */
using HarmonyLib;
using SmarterHoe.Compatibility;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
public static class ObjectDB_CopyOtherDB_Patch
{
    public static void Postfix(ObjectDB __instance)
    {
        ModCompatibilityManager.DetectAndResolveConflictingHoeMods(Plugin.HarmonyInstance);
        Plugin.RestoreOriginalPieceRequirements();
        Plugin.ClearOriginalAmounts();
        ObjectDB_Awake_Patch.TryInjectFromObjectDB(__instance);
        ObjectDB_Awake_Patch.SanitizePlantPieces(__instance);
    }
}
