using System.Linq;
using UnityEngine;
using Xunit;

namespace SmarterHoe.Tests
{
    public class FarmTests : HostTest
    {
        private const string Harvest = "\"13 - Farming & Harvesting\"";

        public FarmTests()
        {
            // The filter index is a static that outlives a game.
            Plugin.HarvestFilterIndex = 0;
        }

        // Saplings standing within the radius, the player's placement ghost aside.
        private int Saplings(float x, float z, float radius)
        {
            return Object.FindObjectsOfType<Plant>().Count(p => p.gameObject != Game.Player.m_placementGhost
                && Vector3.Distance(p.transform.position, new Vector3(x, 30f, z)) <= radius);
        }

        [Fact]
        public void GridClickPlantsEveryValidPointTakingSeedsFromInventoryThenChest()
        {
            Run("set \"15 - Cultivator Integration\" EnableCultivatorFeatures true", "equip Cultivator",
                "select Cultivate", "aim 0 4", "click", "select Carrot sapling", "press F8", "aim 0 4");
            string output = Run("click");

            Assert.Contains("Planted <b>13x Carrot sapling</b>", output);
            Assert.Equal(13, Saplings(0f, 4f, 3f));
            Assert.Equal(0, Count(Game.Player.GetInventory(), "$item_carrotseeds"));
            Assert.Equal(17, Count(Game.World.Chest.GetInventory(), "$item_carrotseeds"));
        }

        [Fact]
        public void GridHeldStillRevalidatesAPointThatACropTakesMeanwhile()
        {
            Run("set \"15 - Cultivator Integration\" EnableCultivatorFeatures true", "equip Cultivator",
                "select Cultivate", "aim 0 4", "click", "select Carrot sapling", "press F8", "aim 0 4", "frames 5");
            // A sapling comes up at the grid's centre while the cursor holds still.
            Object.Instantiate(Game.Player.m_buildPieces.GetSelectedPiece().gameObject, new Vector3(0f, 30f, 4f), Quaternion.identity);
            string output = Run("frames 5", "click");

            Assert.Contains("Planted <b>12x Carrot sapling</b>", output);
        }

        [Fact]
        public void ShiftEHarvestsRipeCropsInRangePicksUpDropsAndReplants()
        {
            Run("equip Cultivator", $"set {Harvest} EnableAreaHarvest true", $"set {Harvest} EnableHarvestReplant true");
            string hover = Run("aim 6 8", "hover");
            Run("press LeftShift+E", "frames 10");

            Assert.Contains("Harvest in Range (5m)", hover);
            Inventory inv = Game.Player.GetInventory();
            // Three barley crops drop two each; one of each goes back in as the barley sapling's seed.
            Assert.Equal(3, Count(inv, "$item_barley"));
            Assert.Equal(2, Count(inv, "$item_carrot"));
            Assert.Equal(8, Count(inv, "$item_carrotseeds"));
            Assert.Equal(5, Saplings(7f, 9f, 2.5f));
        }

        [Fact]
        public void FilterTakesOnlyTheChosenCropAndPastTheListTakesAll()
        {
            // The filter lists the crops around the player, who stands 10 m from them.
            Run("equip Cultivator", $"set {Harvest} EnableAreaHarvest true", $"set {Harvest} AreaHarvestRadius 15");
            string cycled = Run("press C", "press C", "press C");
            Run("aim 6 10", "press LeftShift+E", "frames 10");

            Assert.EndsWith("Harvest Filter: <b>Pickable_Carrot</b>\n", cycled.Replace("\r", ""));
            Assert.Equal(2, Count(Game.Player.GetInventory(), "$item_carrot"));
            Assert.Equal(0, Count(Game.Player.GetInventory(), "$item_barley"));

            // An index left past the crop list is labelled All, and takes all.
            Plugin.HarvestFilterIndex = 9;
            string output = Run("aim 6 8", "press LeftShift+E", "frames 10");
            Assert.Contains("3 items harvested</b> (All)", output);
            Assert.Equal(6, Count(Game.Player.GetInventory(), "$item_barley"));
        }
    }
}
