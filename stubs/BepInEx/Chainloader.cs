// Stand-in for BepInEx's Chainloader: the table of loaded plug-ins, filled by the host.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: the host calls this for each plug-in it has added, as the loader would.
        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin.Info;
        }
    }
}
