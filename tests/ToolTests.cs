/*
 * Tests the hoe's own tools through scripted commands, reading ground height with Height and paint
 * with the paint command. Restore Terrain and the U key undo raises and paint. Soften Terrain
 * lowers a spike only under its brush. Clear Debris takes trees but not built pieces, subject to
 * an axe and settings. Quench Lava turns lava into other ground and yields grausten.
 */
using Xunit;

namespace SmarterHoe.Tests
{
    public class ToolTests : HostTest
    {
        [Fact]
        public void RestoreTerrainPutsRaisedAndPaintedGroundBack()
        {
            // (4, 4) is raised and pathed, while the raise at (3, -3) is a control point that
            // restoring (4, 4) must leave alone.
            Run("equip Hoe", "select Raise ground", "aim 4 4", "click", "select Pathen", "click", "aim 3 -3", "select Raise ground", "click");
            Assert.True(Height(4f, 4f) > 30.2f);
            Assert.Contains("= dirt", Run("paint 4 4"));

            Run("select Restore Terrain", "aim 4 4", "click");
            Assert.Equal(30f, Height(4f, 4f), 2);
            Assert.Contains("= grass", Run("paint 4 4"));
            // The control point keeps its raise after a restore aimed elsewhere.
            Assert.True(Height(3f, -3f) > 30.2f);

            // U restores too while fewer than two ramp waypoints are set.
            Run("aim 3 -3", "press U");
            Assert.Equal(30f, Height(3f, -3f), 2);
        }

        [Fact]
        public void SoftenTerrainFlattensASpikeUnderTheBrushOnly()
        {
            // Three raises at one point stack into a spike. The same at (4, -4) gives a second
            // lump that softening at (4, 4) must leave exactly as it was.
            Run("equip Hoe", "select Raise ground", "press LeftBracket", "press LeftBracket", "press LeftBracket",
                "press LeftBracket", "press LeftBracket", "aim 4 4", "click", "click", "click", "aim 4 -4", "click", "click", "click");
            float spike = Height(4f, 4f);
            float outside = Height(4f, -4f);
            Assert.True(spike > 30.4f);

            // AlwaysDirt gives the softened area a paint that stands out against grass, and the
            // RightBracket presses resize the brush for softening.
            Run("set \"2 - Ramp Settings\" TerrainPaintMode AlwaysDirt", "select Soften Terrain", "press RightBracket",
                "press RightBracket", "press RightBracket", "press RightBracket", "press RightBracket", "aim 4 4", "click");
            Assert.True(Height(4f, 4f) < spike - 0.1f);
            // Ground 1 m from the centre stays above the 30 m base, so softening evens the spike
            // out rather than cutting it down to the base.
            Assert.True(Height(5f, 4f) > 30f);
            // Exact equality: the softening does not reach 8 m away at all.
            Assert.Equal(outside, Height(4f, -4f));
            // Paint fades out to the brush's rim; the corners of its box, outside the circle, keep theirs.
            Assert.Contains("= dirt", Run("paint 4 4"));
            Assert.Contains("= grass", Run("paint 8 8"));
        }

        [Fact]
        public void ClearDebrisRemovesTheTreeAndKeepsTheBuiltWall()
        {
            // A Beech1 tree stands at (-8, 0) and a built wood wall at (-8, 2), so the click at
            // (-8, 1) falls between them.
            Assert.Contains("Beech1", Run("equip Hoe", "aim -8 0", "hover"));

            string output = Run("select Clear Debris", "aim -8 1", "click");
            Assert.Contains("Cleared <b>1</b> tree", output);
            Assert.Contains("hover: nothing", Run("aim -8 0", "hover"));
            Assert.Contains("woodwall", Run("aim -8 2", "hover"));
        }

        [Fact]
        public void ClearDebrisNeedsAnAxeInSurvivalAndDropsResourcesWhenAsked()
        {
            // A pickaxe is no axe, though its name holds one.
            Game.Player.GetInventory().RemoveItem("$item_axe_bronze", 1);
            string output = Run("equip Hoe", "select Clear Debris", "aim -8 1", "click");
            Assert.Contains("Need an <b>Axe</b>", output);
            Assert.Contains("Beech1", Run("aim -8 0", "hover"));

            // With the axe requirement off, the tree falls, and the drop setting leaves wood items
            // in the scene.
            Run("set \"6 - Resource & Economy\" RequireToolsForDebris false", "set \"7 - Clear Debris\" DropResourcesOnClear true", "aim -8 1", "click");
            Assert.Contains("hover: nothing", Run("aim -8 0", "hover"));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("Wood"));
        }

        [Fact]
        public void QuenchLavaCrustsTheLavaForGrausten()
        {
            // The player has been to the AshLands, so the tool is offered in survival.
            Game.Player.m_knownBiome.Add("AshLands");
            Run("set \"6 - Resource & Economy\" RequireCraftingStation false", "equip Hoe", "select Quench Lava");
            // The aimed spot starts as lava.
            Assert.Contains("= lava", Run("paint 12 -12"));

            Run("aim 12 -12", "click");
            // Only the aimed spot changes: 4 m away stays lava, and the height stays at 30 m.
            Assert.DoesNotContain("lava", Run("paint 12 -12"));
            Assert.Contains("= lava", Run("paint 16 -12"));
            Assert.Equal(30f, Height(12f, -12f), 2);
            Assert.Equal(9, Count(Game.Player.GetInventory(), "$item_grausten"));
        }
    }
}
