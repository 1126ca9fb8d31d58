/*
 * Checks ward protection for hoe raises. A raise at (-12, -12) is refused and leaves 30 m, while
 * one at (4, 4) goes through. Settings decide whether a brush's edge reaching into the ward counts
 * and whether an admin may bypass it.
 */
using HarmonyLib;
using Xunit;

namespace SmarterHoe.Tests
{
    public class WardTests : HostTest
    {
        [Fact]
        public void RaiseInsideAnotherPlayersWardIsRefused()
        {
            string output = Run("equip Hoe", "select Raise ground", "aim -12 -12", "click");
            Assert.Contains("This area is protected", output);
            Assert.Equal(30f, Height(-12f, -12f), 2);

            Run("aim 4 4", "click");
            Assert.True(Height(4f, 4f) > 30.2f);
        }

        [Fact]
        public void BrushEdgeReachingIntoTheWardCountsOnlyWithFullRadiusCheck()
        {
            // (-6, -7) lies 7.8 m from the ward: outside its 5 m, but a 3.5 m brush reaches in.
            string output = Run("equip Hoe", "select Raise ground", "aim -6 -7", "click");
            Assert.Contains("This area is protected", output);
            Assert.Equal(30f, Height(-6f, -7f), 2);

            // With the full-radius check off, only the aimed point counts, so the same click now
            // raises.
            Run("set \"14 - Protection & Anti-Grief\" CheckFullBrushRadiusForWards false", "click");
            Assert.True(Height(-6f, -7f) > 30.2f);
        }

        [Fact]
        public void AdminBypassesTheWardCheckOnlyWhileAllowed()
        {
            // Setting the config sync's admin flag directly makes the player an admin for the
            // bypass setting.
            Traverse.Create<Plugin>().Field("_configSync").GetValue<ServerSync.ConfigSync>().IsAdmin = true;
            Run("equip Hoe", "select Raise ground", "set \"14 - Protection & Anti-Grief\" AdminBypassWardProtection false", "aim -6 -7", "click");
            Assert.Equal(30f, Height(-6f, -7f), 2);

            Run("set \"14 - Protection & Anti-Grief\" AdminBypassWardProtection true", "click");
            Assert.True(Height(-6f, -7f) > 30.2f);
        }
    }
}
