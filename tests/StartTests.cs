/*
 * Checks plugin start-up after one frame. The config file holds its sections and one line per
 * bound entry, the config sync is locked, and Harmony patched the game methods without logging an
 * error.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace SmarterHoe.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void PluginBindsItsConfigAndAppliesEveryPatch()
        {
            Run("frames 1");
            string log = Output;
            string config = File.ReadAllText(Path.Combine(ConfigPath, Plugin.PluginGuid + ".cfg"));

            Assert.Contains("[0 - General]", config);
            Assert.Contains("Lock Configuration = True", config);
            Assert.True(Traverse.Create<Plugin>().Field("_configSync").GetValue<ServerSync.ConfigSync>().IsLocked);
            // Every entry line contains " = ", so counting those lines must give the number of
            // bound keys.
            Assert.Equal(Game.Plugin.Config.Keys.Count, config.Split('\n').Count(l => l.Contains(" = ")));
            Assert.DoesNotContain("Error applying Harmony patch", log);
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Player.PlacePiece", patched);
            Assert.Contains("TerrainComp.InternalDoOperation", patched);
            Assert.Contains("ObjectDB.Awake", patched);
        }
    }
}
