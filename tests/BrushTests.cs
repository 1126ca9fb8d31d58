/*
 * Drives the hoe's brush keys through scripted commands, then checks the printed HUD lines and the
 * terrain heights, where untouched ground sits at 30 m.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmarterHoe.Tests
{
    public class BrushTests : HostTest
    {
        /// <summary>
        /// The brush starts at 3.5 m, so five LeftAlt+RightBracket presses that end at 6 m mean 0.5
        /// m per press.
        /// </summary>
        private static readonly string[] RadiusSix =
        {
            "equip Hoe", "select Raise ground", "aim 0 0",
            "press LeftAlt+RightBracket", "press LeftAlt+RightBracket", "press LeftAlt+RightBracket",
            "press LeftAlt+RightBracket", "press LeftAlt+RightBracket",
        };

        [Fact]
        public void RadiusKeysResizeTheVanillaRaise()
        {
            string output = Run(RadiusSix);
            Run("click");

            Assert.Contains("Brush Radius: <b>6.0m</b>", output);
            LineRenderer ring = Object.FindObjectsOfType<LineRenderer>().Single(l => l.gameObject.name == "Circle_TerrainOutline");
            // The test expects the outline's first point at x = 6, one radius out from the aim
            // point at the origin.
            Assert.Equal(6f, ring.GetPosition(0).x, 1);
            // The selected raise height (0.5 m), not the piece's own, over 6 m instead of 2 m.
            Assert.Equal(30.5f, Height(0f, 0f), 2);
            // 5 m lies inside the 6 m brush, so it rises, while 7 m lies outside it and stays at
            // 30 m.
            Assert.True(Height(5f, 0f) > 30.3f);
            Assert.Equal(30f, Height(7f, 0f), 2);
        }

        [Fact]
        public void SquareBrushTurnsWithArrowKeysAndResetsWithHome()
        {
            Run(RadiusSix);
            // G switches the brush to a square, and the two RightArrow presses turn it to 45°.
            string output = Run("press G", "press RightArrow", "press RightArrow", "click");

            Assert.Contains("Brush Shape: <b>SQUARE</b>", output);
            Assert.Contains("Square Rotation: <b>45°</b>", output);
            // Turned by 45°, the square reaches 8.5 m along the axes but only 6 m along the diagonal.
            Assert.True(Height(7f, 0f) > 30.3f);
            Assert.Equal(30f, Height(5f, 5f), 2);

            Assert.Contains("Square Rotation Reset: 0°", Run("press Home"));
            // Home sets the player's placement rotation back to 0.
            Assert.Equal(0, Game.Player.m_placeRotation);
        }

        [Fact]
        public void WheelSetsRaiseHeightInHeightModeAndZoomsOnlyOutsideIt()
        {
            Run("equip Hoe", "select Raise ground", "aim 0 0");
            float distance = GameCamera.instance.m_distance;

            // E enters height mode, where one wheel step of 1 sets the raise height to 1.00 m and
            // leaves the camera distance alone.
            string output = Run("press E", "scroll 1");
            Assert.Contains("Raise Height: <b>1.00m</b>", output);
            Assert.Equal(distance, GameCamera.instance.m_distance);

            // The second E leaves height mode, so this scroll zooms the camera in instead.
            Run("press E", "scroll 0.1");
            Assert.True(GameCamera.instance.m_distance < distance);

            Run("click");
            // The 1 m height set by the wheel lifts the 30 m ground to 31 m.
            Assert.Equal(31f, Height(0f, 0f), 2);
        }
    }
}
