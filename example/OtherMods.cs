using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;

namespace Host
{
    /// <summary>Other hoe mods the host can load beside the plug-in, by name on its command line.</summary>
    public static class OtherMods
    {
        // Each stand-in is an assembly of its own (stubs/OtherMods/), loaded only once named, so the
        // plug-in finds none of their types otherwise.
        private static readonly Dictionary<string, string> Assemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["hoeradius"] = "HoeRadius",
            ["heightmapunlimited"] = "Hmu",
            ["gizmo"] = "ComfyGizmo",
            ["perfectplacement"] = "PerfectPlacement",
        };

        public static Type Find(string name)
        {
            if (!Assemblies.TryGetValue(name, out string assembly))
            {
                throw new ArgumentException($"unknown mod '{name}'");
            }
            return Assembly.Load(assembly).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
