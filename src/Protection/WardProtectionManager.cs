/*
 * Decides whether a terrain or tool action may touch a point or a set of points under ward
 * protection. CheckAccess handles one point, and CheckPointsAccess walks a path or a collection
 * through it. Inside CheckAccess the order is fixed: disabled protection allows everything, then
 * the admin or no-cost bypass, and only then the game's PrivateArea.CheckAccess. IsAdminOrCreative
 * supplies that bypass test.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmarterHoe.Protection
{
    public static class WardProtectionManager
    {
        /// <summary>
        /// Returns true when the action is allowed; radius matters only when full-brush checking is
        /// enabled.
        /// </summary>
        public static bool CheckAccess(Player player, Vector3 point, float radius = 0f, bool flash = false)
        {
            if (!Plugin.ProtectWardedAreas)
            {
                return true;
            }

            if (player == null)
            {
                // A null player falls back to the local player, so the no-cost check in
                // IsAdminOrCreative still has a player to test.
                player = Player.m_localPlayer;
            }

            if (Plugin.AdminBypassWardProtection && IsAdminOrCreative(player))
            {
                return true;
            }

            // With full-brush checking off, only the exact point is tested; a negative radius is
            // clamped to 0.
            float checkRadius = Plugin.CheckFullBrushRadiusForWards ? Mathf.Max(0f, radius) : 0f;
            return PrivateArea.CheckAccess(point, checkRadius, flash, false);
        }

        public static bool CheckPointsAccess(Player player, IEnumerable<Vector3> points, float radius = 0f, bool flash = false)
        {
            if (!Plugin.ProtectWardedAreas || points == null)
            {
                return true;
            }

            // A list of two or more points is treated as a polyline, and each segment is sampled
            // every 6 units or less.
            if (points is IList<Vector3> pointList && pointList.Count >= 2)
            {
                for (int i = 0; i < pointList.Count - 1; i++)
                {
                    Vector3 a = pointList[i];
                    Vector3 b = pointList[i + 1];
                    float length = Vector3.Distance(a, b);
                    // For a 13-unit segment, steps = ceil(13/6) = 3, so the points at t = 0, 1/3,
                    // 2/3 and 1 are checked, about 4.33 apart. A zero-length segment still gets
                    // one step, so both endpoints are checked. Shared endpoints are checked once
                    // for each segment they touch.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(length / 6f));
                    for (int step = 0; step <= steps; step++)
                    {
                        Vector3 point = Vector3.Lerp(a, b, (float)step / steps);
                        if (!CheckAccess(player, point, radius, flash))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            // Other enumerables and single-point lists are checked point by point, and an empty
            // collection returns true.
            foreach (Vector3 point in points)
            {
                if (!CheckAccess(player, point, radius, flash))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts as a bypass when the plugin reports server admin, or when the player has the
        /// no-cost cheat active.
        /// </summary>
        public static bool IsAdminOrCreative(Player player)
        {
            if (Plugin.IsServerAdmin)
            {
                return true;
            }

            if (player != null && player.NoCostCheat())
            {
                return true;
            }

            return false;
        }
    }
}
