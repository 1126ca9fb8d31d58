// Stand-in for the PerfectPlacement mod: tilts the placement ghost by a rotation kept per player (Keypad8
// tilts it forward a step) and shows that rotation on screen.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PerfectPlacement
{
    [BepInPlugin("perfectplacement", "PerfectPlacement", "1.0.0")]
    public class PerfectPlacementPlugin : BaseUnityPlugin
    {
        public class PerPlayerData
        {
            public Vector3 PlaceRotation;
        }

        public static Dictionary<Player, PerPlayerData> PlayersData = new Dictionary<Player, PerPlayerData>();

        private void Awake()
        {
            new Harmony("perfectplacement").Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
                postfix: new HarmonyMethod(typeof(PerfectPlacementPlugin), nameof(UpdatePlacementGhostPostfix)));
        }

        private static PerPlayerData Data(Player player)
        {
            if (!PlayersData.TryGetValue(player, out PerPlayerData data))
            {
                PlayersData[player] = data = new PerPlayerData();
            }
            return data;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player && player.InPlaceMode() && Input.GetKeyDown(KeyCode.Keypad8))
            {
                Data(player).PlaceRotation.x += 15f;
            }
        }

        private void OnGUI()
        {
            Player player = Player.m_localPlayer;
            if (player && player.InPlaceMode())
            {
                Vector3 r = Data(player).PlaceRotation;
                GUI.Label(new Rect(10f, 10f, 300f, 20f), $"PerfectPlacement rotation ({r.x:F0}, {r.y:F0}, {r.z:F0})");
            }
        }

        private static void UpdatePlacementGhostPostfix(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            if (ghost && ghost.activeSelf)
            {
                ghost.transform.rotation *= Quaternion.Euler(Data(__instance).PlaceRotation);
            }
        }
    }
}
