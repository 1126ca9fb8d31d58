/*
 * Exercises the Smooth Ramp tool. Waypoints are set with K or with mouse clicks, H carves the
 * corridor, U puts it back and P changes its paint. A shared helper raises a 34 m hill on ground
 * that sits at 30 m elsewhere, so the ramp has a climb to span. The tests check heights along and
 * beside the corridor, the paint left there, the messages and the preview lines.
 */
using Xunit;

namespace SmarterHoe.Tests
{
    public class RampTests : HostTest
    {
        // Ground at (20, 0) raised to 34 m with Instant Plateau; the camera zooms out so it sees the top.
        private void RaiseHillAndSelectRamp()
        {
            // With an altitude step of 4, one PageUp while L is active lifts the plateau 4 m, from
            // 30 m to 34 m. A reach of 25 lets the hoe touch the point 20 m away.
            Run("scroll -1", "equip Hoe",
                "set \"6 - Resource & Economy\" CostMode Freebuild",
                "set \"3 - Altitude Lock\" AltitudeStep 4",
                "set \"9 - Reach & Limits\" HoeReach 25",
                "select Instant Plateau", "aim 20 0", "press L", "press PageUp", "click", "press L",
                "select Smooth Ramp");
            Assert.Equal(34f, Height(20f, 0f), 2);
        }

        [Fact]
        public void CarvesAnEvenCorridorBetweenWaypointsInTheChosenPaint()
        {
            RaiseHillAndSelectRamp();

            string output = Run("aim 0 0", "press K", "aim 20 0", "press K");
            // Climbing from 30 m at (0, 0) to 34 m at (20, 0) is 4 m over 20 m, and atan(0.2) ≈
            // 11.3°.
            Assert.Contains("Slope: 11.3°", output);
            // The preview's centre line takes the slope's colour (green up to 18°).
            Assert.Matches(@"RampCenterSegment_0: .* colour \(0\.33 1\.00 0\.33\)", Run("lines"));

            // P switches the paint to paved stone before H carves.
            output = Run("press P", "press H");

            Assert.Contains("Ramp Road Carved (Paved Stone)", output);
            // The height rises evenly along the centre line: 31 m at 5 m and 32 m at 10 m, a
            // quarter and a half of the 4 m climb.
            Assert.Equal(31f, Height(5f, 0f), 1);
            Assert.Equal(32f, Height(10f, 0f), 1);
            Assert.Equal(32f, Height(10f, 1f), 1);
            // At 1 m off the line the ground still matches the centre, while at 3 m it is
            // untouched at 30 m, so the corridor's edge lies between the two.
            Assert.Equal(30f, Height(10f, 3f), 2);
            Assert.Contains("= paved", Run("paint 10 0"));
            Assert.Contains("= grass", Run("paint 10 3"));
            // Carving clears the preview's segment lines.
            Assert.DoesNotContain("RampSegment", Run("lines"));
        }

        [Fact]
        public void RestoreKeyPutsTheCorridorBackToUntouchedGround()
        {
            RaiseHillAndSelectRamp();
            Run("aim 0 0", "press K", "aim 20 0", "press K", "press H");

            // The same two waypoints are set again, and this time U restores instead of carving.
            string output = Run("aim 0 0", "press K", "aim 20 0", "press K", "press U");

            Assert.Contains("Restored to Natural State", output);
            Assert.Equal(30f, Height(10f, 0f), 2);
            Assert.Equal(30f, Height(20f, 0f), 2);
            // Even the hill under the end waypoint returns to 30 m, while 3 m to the side it keeps
            // the plateau's 34 m.
            Assert.Equal(34f, Height(20f, 3f), 2);
            Assert.Contains("= grass", Run("paint 10 0"));
        }

        [Fact]
        public void ClicksAddWaypointsBackspaceStepsBackAndASecondClickCarvesACurve()
        {
            Run("equip Hoe", "set \"6 - Resource & Economy\" CostMode Freebuild", "select Smooth Ramp",
                "aim 0 0", "click", "aim 10 0", "click", "aim 10 10", "click");

            // Backspace removes (10, 10) and leaves two waypoints. The click at (10, 8) adds a
            // third, and a second click at the same spot carves.
            string output = Run("press Backspace", "aim 10 8", "click", "click");

            Assert.Contains("Undid waypoint (2 remaining", output);
            Assert.Contains("Curved Mountain Switchback Carved (Dirt)", output);
            // (10, 4) lies on the second leg and takes dirt; (10, 11) lies past the last waypoint
            // and stays grass.
            Assert.Contains("= dirt", Run("paint 10 4"));
            Assert.Contains("= grass", Run("paint 10 11"));
        }
    }
}
