/*
 * Checks undo and redo of hoe raises with Alt or Control plus Z and Y, and the undo of a planted
 * batch, which removes the saplings and returns their seeds. Each height is compared to three
 * decimals with the value measured right after the matching click.
 */
using Xunit;

namespace SmarterHoe.Tests
{
    public class UndoTests : HostTest
    {
        [Fact]
        public void UndoAndRedoPutTheRaisesBackAndForth()
        {
            Run("equip Hoe", "select Raise ground", "aim 4 4", "click");
            float first = Height(4f, 4f);
            Run("click");
            float second = Height(4f, 4f);

            Assert.Contains("Undid: ", Run("press LeftAlt+Z"));
            Assert.Equal(first, Height(4f, 4f), 3);
            Assert.Contains("Redid: ", Run("press LeftAlt+Y"));
            Assert.Equal(second, Height(4f, 4f), 3);

            // Shift with the undo key redoes instead of undoing a second time.
            Run("press LeftControl+Z");
            // LeftControl+Z undid the second raise, so the Shift form brings back the second
            // height.
            Assert.Contains("Redid: ", Run("press LeftShift+LeftControl+Z"));
            Assert.Equal(second, Height(4f, 4f), 3);
        }

        [Fact]
        public void UndoingAPlantedBatchRemovesItAndRefundsTheSeeds()
        {
            Run("set \"15 - Cultivator Integration\" EnableCultivatorFeatures true",
                "equip Cultivator", "select Cultivate", "aim 3 3", "click", "select Carrot sapling", "press F8");
            // Summing the player's and the chest's seeds lets the check hold wherever planting
            // draws them from.
            int seeds = Count(Game.Player.GetInventory(), "$item_carrotseeds") + Count(Game.World.Chest.GetInventory(), "$item_carrotseeds");
            Assert.Contains("Planted <b>13x Carrot sapling</b>", Run("click"));
            Assert.Equal(seeds - 13, Count(Game.Player.GetInventory(), "$item_carrotseeds") + Count(Game.World.Chest.GetInventory(), "$item_carrotseeds"));

            Assert.Contains("sapling_carrot", Run("hover"));

            Assert.Contains("(Refunded 13 seeds)", Run("press LeftAlt+Z"));
            // All 13 refunded seeds end up in the player's inventory.
            Assert.Equal(13, Count(Game.Player.GetInventory(), "$item_carrotseeds"));
            Assert.Contains("hover: nothing", Run("aim 3 3", "hover"));
        }
    }
}
