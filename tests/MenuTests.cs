/*
 * Checks what the hoe's build menu offers. Run takes commands such as equipping a tool, selecting
 * a piece or setting a config entry, and returns the printed text that the assertions search.
 * State carries over between Run calls within a test, so later calls see the tool, selection and
 * settings that earlier ones set. The tests cover which pieces each tool lists, when Quench Lava
 * and the cultivator pieces are added, the controls appended to descriptions, the language of tool
 * names and the seed cost of plants.
 */
using Xunit;

namespace SmarterHoe.Tests
{
    public class MenuTests : HostTest
    {
        /// <summary>
        /// The six added tool names that the hoe menu must list and the other tools' menus must
        /// not. Quench Lava is left out because it shows only under the conditions tested
        /// separately.
        /// </summary>
        private static readonly string[] Tools =
        {
            "Restore Terrain", "Smooth Ramp", "Level (Locked Altitude)", "Soften Terrain", "Instant Plateau", "Clear Debris",
        };

        [Fact]
        public void HoeMenuHasTheToolsWithTheirIconsAndOtherToolsHaveNone()
        {
            string hoe = Run("equip Hoe", "select Smooth Ramp", "menu");
            string others = Run("equip Hammer", "menu", "equip Cultivator", "menu");

            // The game's own hoe pieces stay in the menu, in this order.
            Assert.Contains("Level ground, Raise ground, Pathen, Paved road", hoe);
            Assert.All(Tools, tool => Assert.Contains(tool, hoe));
            Assert.Contains("piece: Smooth Ramp (icon icon_smooth_ramp)", hoe);
            // The trailing newline ends the cultivator's menu right after Turnip sapling, so
            // nothing is appended to it.
            Assert.Contains("menu: Cultivate, Replant, Carrot sapling, Turnip sapling\n", others);
            Assert.All(Tools, tool => Assert.DoesNotContain(tool, others));
        }

        [Fact]
        public void QuenchLavaShowsOnlyInFreebuildOrOnceAshlandsIsKnown()
        {
            Assert.DoesNotContain("Quench Lava", Run("equip Hoe", "menu"));
            // Freebuild shows the tool without the biome being known. Switching back to
            // BalancedSurvival hides it again on the next menu.
            Assert.Contains("Quench Lava", Run("set \"6 - Resource & Economy\" CostMode Freebuild", "menu"));
            Assert.DoesNotContain("Quench Lava", Run("set \"6 - Resource & Economy\" CostMode BalancedSurvival", "menu"));

            // The player has been to the AshLands.
            Game.Player.m_knownBiome.Add("AshLands");
            Assert.Contains("Quench Lava", Run("menu"));
        }

        [Fact]
        public void CultivatorPiecesJoinTheOpenHoeMenuOnlyWhileEnabled()
        {
            Run("equip Hoe");

            // With the setting on, the cultivator's pieces follow Clear Debris in the hoe menu
            // that is already equipped.
            Assert.Contains("Clear Debris, Cultivate, Replant, Carrot sapling", Run("set \"15 - Cultivator Integration\" EnableCultivatorOnHoe true", "menu"));
            // Turning the setting off removes them again without re-equipping the hoe.
            Assert.DoesNotContain("Cultivate", Run("set \"15 - Cultivator Integration\" EnableCultivatorOnHoe false", "menu"));
        }

        [Fact]
        public void SelectedToolDescriptionEndsWithTheControlsUnlessTooltipsAreOff()
        {
            string shown = Run("equip Hoe", "select Restore Terrain", "menu");
            string hidden = Run("set \"5 - UI & Controls\" ShowBuildMenuTooltips false", "menu");

            Assert.Contains("--- SmarterHoe Controls ---", shown);
            // The expected text includes the closing rich-text tags that wrap the key binding.
            Assert.Contains("[G]</b></color> Shape", shown);
            // With tooltips off, the description stops at the tool's own text.
            Assert.Contains("piece: Restore Terrain (icon icon_restore_terrain): Restores terrain", hidden);
            Assert.DoesNotContain("SmarterHoe Controls", hidden);
        }

        [Fact]
        public void ToolNamesFollowTheLanguageSettingAndInAutoTheGame()
        {
            // An explicit German setting overrides the game's language, while Auto here follows
            // the game, which is still in English.
            Assert.Contains("Gelände wiederherstellen", Run("equip Hoe", "set Localization Language German", "menu"));
            Assert.Contains("Restore Terrain", Run("set Localization Language Auto", "menu"));

            Localization.instance.m_language = "French";
            try
            {
                // Auto reads the game's language again within two seconds.
                Assert.Contains("Restaurer le Terrain", Run("frames 61", "menu"));
            }
            finally
            {
                // The game's language and the plug-in's cached choice outlive this game.
                Localization.instance.m_language = "English";
                Run("set Localization Language English", "menu");
            }
        }

        [Fact]
        public void PlantWithZeroSeedCostShowsAndCostsOne()
        {
            string menu = Run("equip Cultivator", "select Turnip sapling", "menu");
            // Planting needs cultivated ground, so the spot is cultivated before one sapling is
            // placed there.
            Run("aim 2 2", "select Cultivate", "click", "select Turnip sapling", "click");

            Assert.Contains("cost: Turnip seeds x1", menu);
            // Four turnip seeds remain after that single planting, consistent with the one-seed
            // cost the menu lists.
            Assert.Equal(4, Count(Game.Player.GetInventory(), "$item_turnipseeds"));
        }
    }
}
