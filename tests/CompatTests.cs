/*
 * Starts the game next to a named other mod and checks how the plug-in reacts: one mod's
 * conflicting Harmony hook is removed, and the other's presence lifts the level height limit.
 */
using System;
using System.Reflection;
using HarmonyLib;
using SmarterHoe.Compatibility;
using Xunit;

namespace SmarterHoe.Tests
{
    public class HoeRadiusCompatTests : HostTest
    {
        /// <summary>
        /// The mod id goes to Game.Start, and the test reads what the start-up log printed.
        /// </summary>
        public HoeRadiusCompatTests() : base("hoeradius")
        {
        }

        [Fact]
        public void HoeRadiusModsHookIsUnpatched()
        {
            MethodInfo placePiece = AccessTools.Method(typeof(Player), nameof(Player.PlacePiece));

            Assert.Contains("Unpatched conflicting hook 'HoeRadius.HoeRadiusPlugin.PlacePiecePrefix' (owner: 'hoeradius') on 'Player.PlacePiece'", Output);
            // GetPatchInfo lists the owners of every patch on PlacePiece, and the mod's id must
            // not be among them.
            Assert.DoesNotContain("hoeradius", Harmony.GetPatchInfo(placePiece).Owners);
        }
    }

    public class HeightmapUnlimitedCompatTests : HostTest, IDisposable
    {
        // The plug-in decides once per session whether the mod is there; each test is a session here.
        public HeightmapUnlimitedCompatTests() : base("heightmapunlimited") => ForgetDetection();

        void IDisposable.Dispose()
        {
            Dispose();
            ForgetDetection();
        }

        /// <summary>
        /// Resets the two private flags by reflection, so the next game checks for the mod again.
        /// </summary>
        private static void ForgetDetection()
        {
            Traverse.Create(typeof(ModCompatibilityManager)).Field("_hmuChecked").SetValue(false);
            Traverse.Create(typeof(ModCompatibilityManager)).Field("_hmuLoaded").SetValue(false);
        }

        [Fact]
        public void LevelGoesPastEightMetresUpToTheModsMaxHeight()
        {
            Run("set \"3 - Altitude Lock\" AltitudeStep 6", "equip hoe", "select level ground", "aim 0 4",
                "press LeftBracket", "press LeftBracket", "press LeftBracket", "press LeftBracket",
                "press L", "press PageUp", "press PageUp", "click");

            Assert.Equal(100f, Plugin.MaxTerrainDelta);
            // L locks at the 30 m ground, and two PageUp steps of 6 m add 12 m, past the 8 m
            // limit, giving 42 m.
            Assert.Equal(42f, Height(0f, 4f), 2);
        }
    }
}
