using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmarterHoe.Tests
{
    /// <summary>
    /// A fresh game with the plug-in loaded for each test, and what it printed. Harmony patches and
    /// the plug-in's statics are process-wide, so tests run one at a time.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = System.Console.Out;
        protected readonly Game Game = new Game();
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "smarterhoe-tests", Guid.NewGuid().ToString("N"));

        protected HostTest(params string[] otherMods)
        {
            System.Console.SetOut(_output);
            // The plug-in keeps its brush, altitude lock and sync object in statics across game sessions; a fresh game starts from the defaults.
            Plugin.BrushRadius = 3.5f;
            Plugin.BrushShape = BrushShape.Circle;
            Plugin.AltitudeLockEnabled = false;
            HarmonyLib.Traverse.Create<Plugin>().Field("_configSync").GetValue<ServerSync.ConfigSync>().IsAdmin = false;
            Game.Start(ConfigPath, otherMods);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        protected string Run(params string[] commands)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string command in commands)
            {
                Game.Execute(command);
            }
            return _output.ToString().Substring(start);
        }

        /// <summary>Everything printed since the game started, the plug-in's start-up log included.</summary>
        protected string Output => _output.ToString();

        protected float Height(float x, float z)
        {
            Heightmap.GetHeight(new UnityEngine.Vector3(x, 0f, z), out float h);
            return h;
        }

        protected int Count(Inventory inventory, string itemName) => inventory.CountItems(itemName);

        public void Dispose()
        {
            Game.Stop();
            System.Console.SetOut(_console);
        }
    }
}
