// Stand-in for the ComfyGizmo mod: a rotation gizmo drawn at the placement ghost; its transpiler hands the
// ghost's rotation to PlaceRotationDelegate, and it leaves the prefabs in IgnoredPrefabNames alone.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ComfyGizmo
{
    [BepInPlugin("bruce.valheim.comfymods.gizmo", "ComfyGizmo", "1.0.0")]
    public class ComfyGizmoPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("bruce.valheim.comfymods.gizmo").Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
                postfix: new HarmonyMethod(typeof(PlayerPatch), nameof(PlayerPatch.UpdatePlacementGhostPostfix)),
                transpiler: new HarmonyMethod(typeof(PlayerPatch), nameof(PlayerPatch.UpdatePlacementGhostTranspiler)));
        }
    }

    public static class PlayerPatch
    {
        public static IEnumerable<CodeInstruction> UpdatePlacementGhostTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo euler = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler), new[] { typeof(float), typeof(float), typeof(float) });
            foreach (CodeInstruction code in instructions)
            {
                yield return code;
                if (code.Calls(euler))
                {
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerPatch), nameof(PlaceRotationDelegate)));
                }
            }
        }

        // The gizmo is drawn turned by the ghost's rotation, which passes on unchanged.
        public static Quaternion PlaceRotationDelegate(Quaternion rotation)
        {
            RotationManager.Rotation = rotation;
            return rotation;
        }

        public static void UpdatePlacementGhostPostfix(Player __instance)
        {
            RotationManager.ShowGizmos(__instance.m_placementGhost);
        }
    }

    public static class RotationManager
    {
        public static HashSet<string> IgnoredPrefabNames { get; } = new HashSet<string>();
        public static Quaternion Rotation = Quaternion.identity;
        private static LineRenderer _gizmo;

        // One line along the ghost's forward axis stands for the gizmo's rings.
        public static void ShowGizmos(GameObject ghost)
        {
            if (!_gizmo)
            {
                _gizmo = new GameObject("ComfyGizmo").AddComponent<LineRenderer>();
                _gizmo.positionCount = 2;
            }
            bool show = ghost && ghost.activeSelf && !IgnoredPrefabNames.Contains(ghost.name);
            _gizmo.gameObject.SetActive(show);
            if (show)
            {
                _gizmo.SetPosition(0, ghost.transform.position);
                _gizmo.SetPosition(1, ghost.transform.position + Rotation * Vector3.forward * 2f);
            }
        }

        public static void HideGizmos()
        {
            if (_gizmo)
            {
                _gizmo.gameObject.SetActive(false);
            }
        }
    }
}
