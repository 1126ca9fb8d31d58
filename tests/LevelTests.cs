/*
 * Checks locked-altitude levelling: the brush flattens to the lock height, depth is clamped unless
 * the limit is lifted, and a held drag levels a strip that one undo reverts.
 */
using Host;
using Xunit;

namespace SmarterHoe.Tests
{
    public class LevelTests : HostTest
    {
        [Fact]
        public void LockedLevelFlattensTheBrushToTheLockAndLeavesTheRest()
        {
            Run("equip Hoe", "select Raise ground", "aim 4 4", "click", "aim 5 6", "click", "click");
            // The lock sits one 0.1 m PageUp step above the aimed height, which the HUD shows as
            // +0.10m.
            float lockAt = Height(4f, 4f) + 0.1f;
            float outsideNorth = Height(4f, 9f);
            // The ground is uneven before levelling, so equal heights afterwards come from the
            // level itself.
            Assert.NotEqual(Height(3f, 3f), Height(5f, 6f), 2);

            string hud = Run("select Level (Locked Altitude)", "aim 4 4", "press L", "press PageUp", "click");

            Assert.Contains("(+0.10m)", hud);
            // Each of these points inside the brush must end at the lock height.
            foreach ((float x, float z) in new[] { (4f, 4f), (3f, 3f), (5f, 6f), (6f, 3f), (1f, 4f) })
            {
                Assert.Equal(lockAt, Height(x, z), 2);
            }
            // Ground outside the brush keeps its height, both the raised ground to the north and
            // the untouched ground to the east.
            Assert.Equal(outsideNorth, Height(4f, 9f), 2);
            Assert.Equal(World.Ground, Height(9f, 4f), 2);
        }

        [Fact]
        public void LevelIsHeldToEightMetresUnlessTheLimitIsLifted()
        {
            // With 5 m steps, three PageDown presses ask for 15 m below the ground, but the result
            // is held at 8 m.
            Run("set \"3 - Altitude Lock\" AltitudeStep 5", "equip Hoe", "select Level (Locked Altitude)", "aim 4 4",
                "press L", "press PageDown", "press PageDown", "press PageDown", "click");
            Assert.Equal(World.Ground - 8f, Height(4f, 4f), 2);

            Run("set \"9 - Reach & Limits\" AllowBeyondGameLimit true", "click");
            // Once the limit is lifted, the same click goes the full 15 m down.
            Assert.Equal(World.Ground - 15f, Height(4f, 4f), 2);
        }

        [Fact]
        public void VanillaLevelGroundIsLevelledAtTheLock()
        {
            Run("equip Hoe", "select Raise ground", "aim 4 4", "click", "aim 5 6", "click");
            float lockAt = Height(4f, 4f) + 0.1f;

            Run("select Level ground", "aim 4 4", "press L", "press PageUp", "click");

            Assert.Equal(lockAt, Height(4f, 4f), 2);
            // The vanilla piece also levels to the lock, reaching (6, 5) as well as the aim point.
            Assert.Equal(lockAt, Height(6f, 5f), 2);
        }

        [Fact]
        public void HeldDragLevelsAStripAsOneUndoStep()
        {
            // One PageDown of the default 0.1 m puts the lock just under the ground along a drag
            // from z 4 to z 10.
            Run("equip Hoe", "select Level (Locked Altitude)", "aim 0 4", "press L", "press PageDown",
                "mousedown", "frames 8", "aim 0 7", "frames 8", "aim 0 10", "frames 8", "mouseup");

            Assert.Equal(World.Ground - 0.1f, Height(0f, 4f), 2);
            Assert.Equal(World.Ground - 0.1f, Height(0f, 7f), 2);
            Assert.Equal(World.Ground - 0.1f, Height(0f, 10f), 2);
            // z 15 lies past the drag's end, so it keeps the ground height.
            Assert.Equal(World.Ground, Height(0f, 15f), 2);

            // A single Ctrl+Z reverts the whole held drag.
            Run("press LeftControl+Z");
            Assert.Equal(World.Ground, Height(0f, 4f), 2);
            Assert.Equal(World.Ground, Height(0f, 10f), 2);
        }
    }
}
