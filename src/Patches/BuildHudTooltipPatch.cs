/*
 * While the hoe or cultivator is active, this postfix on Hud.SetupPieceInfo adjusts the piece info
 * panel. It first sets the shown requirement amounts of plant or pickable pieces to "0" when the
 * cultivator cost mode is free build or the no-cost cheat is on. It then appends a control tooltip
 * from BuildTooltipHelper to the piece description. The tooltip is cached in static fields and
 * rebuilt only when the piece changes, when a hash of brush and cost settings changes, or after
 * half a second.
 */
using HarmonyLib;
using SmarterHoe.UI;
using UnityEngine;

namespace SmarterHoe.Patches;

[HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
public static class BuildHudTooltipPatch
{
    private static Piece _lastPiece;
    private static string _cachedTooltip = string.Empty;
    /// <summary>
    /// Holds the Time.time of the last rebuild and drives the half-second refresh below.
    /// </summary>
    private static float _lastTooltipTime = -999.0f;
    private static int _lastStateHash = 0;

    [HarmonyPostfix]
    public static void Postfix(Hud __instance, Piece piece)
    {
        if (__instance == null || piece == null || __instance.m_pieceDescription == null) return;

        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!Plugin.IsHoeEquipped(player) && !Plugin.IsCultivatorActive(player)) return;

        if (Plugin.CultivatorCostMode == ResourceCostMode.Freebuild || player.NoCostCheat())
        {
            if (Plugin.IsPlantOrPickablePiece(piece, out _, out _) && __instance.m_requirementItems != null)
            {
                foreach (GameObject req in __instance.m_requirementItems)
                {
                    if (req != null && req.activeSelf)
                    {
                        // Only the displayed text of the "res_amount" child is overwritten, so the
                        // piece's real requirement data stays unchanged.
                        TMPro.TMP_Text amountText = req.transform.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
                        if (amountText != null) amountText.text = "0";
                    }
                }
            }
        }

        if (!Plugin.ShowBuildMenuTooltips) return;

        // HashCode.Combine takes at most eight values, so the first eight are combined first and
        // that result feeds the outer call. Floats are scaled and rounded, so small changes are
        // ignored: BrushRadius 3.41 and 3.44 both give 34 and hash alike, while 3.46 gives 35.
        int currentStateHash = System.HashCode.Combine(
            System.HashCode.Combine(
                piece.GetInstanceID(),
                (int)Plugin.BrushShape,
                Mathf.RoundToInt(Plugin.BrushRadius * 10.0f),
                Mathf.RoundToInt(Plugin.FarmingGridRadius * 10.0f),
                Plugin.AltitudeLockEnabled,
                Mathf.RoundToInt(Plugin.LockedAltitude * 10.0f),
                (int)Plugin.CostMode,
                (int)Plugin.CultivatorCostMode),
            Plugin.PullSeedsFromNearbyChests,
            Mathf.RoundToInt(Plugin.SelectedRaiseHeight * 100.0f),
            Plugin.ScaleStoneCostWithBrush,
            (int)Plugin.PaintMode,
            Mathf.RoundToInt(Plugin.RampWidth * 10.0f),
            Plugin.FarmingGridEnabled,
            Mathf.RoundToInt(Plugin.FarmingGridSpacingMultiplier * 100.0f)
        );

        bool stateChanged = _lastPiece == null || _lastPiece != piece || _lastStateHash != currentStateHash;

        // Even when nothing in the hash changed, the tooltip is rebuilt every half second, so any
        // input not in the hash shows up within that time.
        if (stateChanged || (Time.time - _lastTooltipTime > 0.5f))
        {
            _lastPiece = piece;
            _lastStateHash = currentStateHash;
            _lastTooltipTime = Time.time;
            _cachedTooltip = BuildTooltipHelper.GetControlTooltip(piece);
        }

        // The EndsWith check stops the same tooltip from being appended again when the panel's
        // description already carries it.
        if (!string.IsNullOrEmpty(_cachedTooltip) && !__instance.m_pieceDescription.text.EndsWith(_cachedTooltip))
            __instance.m_pieceDescription.text += _cachedTooltip;
    }
}
