/*
 * Checks the two-point measuring tool and the HUD: the printed distance, height difference and
 * slope, the drawn line, leaving measure mode, and the panel and status strip text.
 */
using Xunit;

namespace SmarterHoe.Tests
{
    public class MeasureTests : HostTest
    {
        [Fact]
        public void TwoPointsGiveDistanceHeightDifferenceAndSlope()
        {
            // Ground at (10, 0) raised 2 m with the hoe.
            Run("equip Hoe", "select Raise ground", "aim 10 0", "press E", "scroll 1", "scroll 1", "scroll 1", "press E", "click");
            Assert.Equal(32f, Height(10f, 0f), 2);

            string a = Run("aim 0 0", "press N");
            string b = Run("aim 10 0", "press N");
            string drawn = Run("gui", "lines");
            // A third N clears both points and turns measuring off, so no line is drawn.
            string cleared = Run("press N", "lines");

            Assert.Contains("<b>Point A</b> set at 30.00m", a);
            // Traced, √(10² + 2²) ≈ 10.2 m, atan(2 / 10) ≈ 11.3°, and 2 / 10 = 20%.
            Assert.Contains("Measure: <b>10.2m</b> | Δh 2.00m | Slope 11.3° (20%)", b);
            Assert.Contains("A: <b>30.00m</b> | B: <b>32.00m</b> | Δh: <b>2.00m</b> (up)", drawn);
            Assert.Contains("Measure_Main: 2 points (0.0 30.0 -0.0) (10.0 32.0 0.0)", drawn);
            Assert.Contains("Measure mode: <b>OFF</b>", cleared);
            Assert.DoesNotContain("Measure_Main", cleared);
        }

        [Fact]
        public void AimAtNothingSetsNoPointAndEscapeLeavesMeasureMode()
        {
            Run("equip Hoe");
            // The test expects nothing under (0, 60), so N sets no point and measure mode stays
            // off.
            Assert.Contains("aim at terrain or a surface first!", Run("aim 0 60", "press N"));
            Assert.False(Plugin.MeasureModeActive);

            Run("aim 0 0", "press N");
            Assert.Contains("Measure mode: <b>OFF</b>", Run("press Escape"));
            Assert.False(Plugin.MeasureModeActive);
        }

        [Fact]
        public void HudShowsPanelAndStatusStripWithTheSetValues()
        {
            // RightBracket grows the brush from 3.5 to 4 m, E plus one wheel step sets a 1 m
            // raise, and L locks at the 30 m ground.
            Run("equip Hoe", "select Raise ground", "aim 4 4", "press RightBracket", "press E", "scroll 1", "press E", "press L");
            string gui = Run("gui");

            // 16 stone matches 2 × (4 / 2)² × (1 / 0.5) = 16.
            Assert.Contains("Raise Height: <b>1.00m</b> ([E]) | Reach: <b>20m</b> | Cost: <b>16 Stone</b>", gui);
            Assert.Contains("Brush: <b>4.0m (CIRCLE)</b> | Raise: <b>1.00m</b> | AltLock: <b><color=#88FF88>30.00m</color></b> | Cost: <b><color=#55FF55>BALANCED</color></b> | <b>16 stone</b>", gui);

            Run("set \"5 - UI & Controls\" ShowCompactStatusStrip false");
            // With the strip turned off, its compact line no longer prints.
            Assert.DoesNotContain("Brush: <b>4.0m (CIRCLE)</b> | Raise:", Run("gui"));
        }
    }
}
