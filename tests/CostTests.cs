/*
 * Checks what hoe edits charge in each cost mode: stone from the inventory and then the nearby
 * chest, stamina and tool durability, and the refusals that leave the ground unchanged.
 */
using Xunit;

namespace SmarterHoe.Tests
{
    public class CostTests : HostTest
    {
        /// <summary>
        /// Both counts match stone by its item token name.
        /// </summary>
        private int PlayerStone => Count(Game.Player.GetInventory(), "$item_stone");

        private int ChestStone => Count(Game.World.Chest.GetInventory(), "$item_stone");

        [Fact]
        public void RaiseInBalancedSurvivalTakesStoneStaminaAndDurability()
        {
            // 3.5 m brush at 0.5 m: 2 stone scaled by volume against r 2 m, h 0.5 m.
            Assert.Contains("cost: Stone x6", Run("equip Hoe", "select Raise ground", "menu"));
            // Traced, 2 stone × (3.5 / 2)² ≈ 6.1 at an equal 0.5 m height, which the quote shows
            // as 6.
            Run("aim 4 4", "click");

            Assert.Equal(30.5f, Height(4f, 4f), 2);
            // The player starts with 30 stone, so one raise leaves 24, and stamina and durability
            // each fall from 100.
            Assert.Equal(24, PlayerStone);
            Assert.Equal(95f, Game.Player.GetStamina(), 1);
            Assert.Equal(99f, Game.Player.GetRightItem().m_durability, 1);
        }

        [Fact]
        public void EachTickOfAHeldRaisePaysItsStoneOnce()
        {
            Run("equip Hoe", "select Raise ground", "aim 4 4", "mousedown", "frames 20", "mouseup");

            // The click and two hold ticks: three raises of 6 stone each.
            Assert.Equal(31.5f, Height(4f, 4f), 2);
            // 30 − 3 × 6 = 12, with 0.5 m of height per raise on the 30 m ground.
            Assert.Equal(12, PlayerStone);
        }

        [Fact]
        public void StoneComesFromTheChestOnceTheInventoryIsEmpty()
        {
            Run("equip Hoe", "select Raise ground");
            // Five raises of 6 stone each use up the 30 in the inventory.
            foreach (string aim in new[] { "aim 4 4", "aim 5 -4", "aim -4 5", "aim -5 -4", "aim 6 0" })
            {
                Run(aim, "click");
            }
            Assert.Equal(0, PlayerStone);
            Assert.Equal(40, ChestStone);

            Run("aim 0 6", "click");
            // The sixth raise takes its 6 stone from the chest, 40 down to 34.
            Assert.Equal(34, ChestStone);
            Assert.Equal(30.5f, Height(0f, 6f), 2);

            // Without the chests there is too little stone, and the raise is refused.
            Run("set \"12 - Farming Grid\" PullSeedsFromNearbyChests false");
            Assert.Contains("Missing requirements", Run("aim -6 0", "click"));
            // A refused raise changes neither the ground nor the chest.
            Assert.Equal(30f, Height(-6f, 0f), 2);
            Assert.Equal(34, ChestStone);
        }

        [Fact]
        public void RaisingGroundFarFromTheWorkbenchIsRefused()
        {
            // The test expects (14, −12) to lie beyond the crafting station's reach, so the click
            // is refused and nothing is charged.
            Run("equip Hoe", "select Level (Locked Altitude)", "aim 14 -12", "press L", "press PageUp", "press PageUp");

            Assert.Contains("Requires a crafting station", Run("click"));
            Assert.Equal(30f, Height(14f, -12f), 2);
            Assert.Equal(30, PlayerStone);
        }

        [Fact]
        public void FreebuildTakesNothingOnceTheConfigIsUnlocked()
        {
            Run("equip Hoe", "select Raise ground", "aim 4 4");
            // B cycles the cost mode, but is refused while the configuration is locked.
            Assert.Contains("Cost mode is locked by the server", Run("press B"));

            Run("set \"0 - General\" \"Lock Configuration\" false");
            Assert.Contains("Hoe Cost Mode: <b>FREEBUILD", Run("press B"));
            Assert.Contains("cost: Stone x0", Run("menu"));
            Run("click");

            Assert.Equal(30.5f, Height(4f, 4f), 2);
            // Freebuild spends nothing: stone stays at 30, stamina and durability stay at 100, and
            // the ground still rises 0.5 m.
            Assert.Equal(30, PlayerStone);
            Assert.Equal(100f, Game.Player.GetStamina(), 1);
            Assert.Equal(100f, Game.Player.GetRightItem().m_durability, 1);
        }
    }
}
