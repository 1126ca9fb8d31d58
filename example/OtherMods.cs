using System;

namespace Host
{
    /// <summary>Other hoe mods the host can load beside the plug-in, by name on its command line.</summary>
    public static class OtherMods
    {
        public static Type Find(string name)
        {
            throw new ArgumentException($"unknown mod '{name}'");
        }
    }
}
