// Stand-in for Heightmap Unlimited: a plug-in under one of its GUIDs with its Max Height setting. The
// stand-in terrain has no 8 m bound of its own, so the setting is all it needs.
using BepInEx;
using BepInEx.Configuration;

namespace HeightmapUnlimited
{
    [BepInPlugin("digitalroot.mods.heightmapunlimitedjvl", "Heightmap Unlimited", "1.0.0")]
    public class HeightmapUnlimitedPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Max Height", 100f, new ConfigDescription("Largest height the ground may be raised or dug by, in metres."));
        }
    }
}
