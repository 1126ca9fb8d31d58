/*
 * Rewrites GameCamera.UpdateCamera so that each call to ZInput.GetMouseScrollWheel goes to
 * Plugin.GetCameraScrollWheel instead. All other instructions pass through unchanged.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
public static class CameraScrollPatch
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo original = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
        MethodInfo replacement = AccessTools.Method(typeof(Plugin), "GetCameraScrollWheel");

        foreach (CodeInstruction instruction in instructions)
        {
            // Only the call target is swapped, so the replacement must take and return the same
            // stack values as the original method.
            if (instruction.Calls(original)) instruction.operand = replacement;
            yield return instruction;
        }
    }
}
