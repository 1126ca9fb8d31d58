/*
 * Feeds a whole script through the game's reader and checks that a bad piece name and an unknown
 * command each print an error without stopping the rest of the script.
 */
using System.IO;
using Xunit;

namespace SmarterHoe.Tests
{
    public class HostTests : HostTest
    {
        [Fact]
        public void ScriptRaisesGroundThroughThePatchedHoeAndGoesOnAfterErrors()
        {
            // Only what this script prints is checked, so the earlier start-up output is skipped.
            int start = Output.Length;
            Game.Run(new StringReader("equip Hoe\nmenu\nselect Raise grund\ndance\nselect Raise ground\naim 4 4\nclick\nheight 4 4\n"));
            string printed = Output.Substring(start);

            Assert.Contains("menu: Level ground, Raise ground, Pathen, Paved road, Restore Terrain", printed);
            Assert.Contains("error: no piece 'Raise grund' in the build menu", printed);
            Assert.Contains("error: unknown command 'dance'", printed);
            Assert.Contains("selected: Raise ground", printed);
            // The piece raises 1 m; the plug-in's default raise height makes it 0.5 m.
            Assert.Equal(30.5f, Height(4f, 4f), 2);
        }
    }
}
