// Stand-in for a hoe radius mod: a plug-in that widens the hoe's terrain edits by patching Player.PlacePiece.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace HoeRadius
{
    [BepInPlugin("hoeradius", "Hoe Radius", "1.0.0")]
    public class HoeRadiusPlugin : BaseUnityPlugin
    {
        private static ConfigEntry<float> _radius;

        private void Awake()
        {
            _radius = Config.Bind("General", "Radius", 4f, new ConfigDescription("Radius of the hoe's terrain edits, in metres."));
            new Harmony("hoeradius").Patch(AccessTools.Method(typeof(Player), nameof(Player.PlacePiece)),
                prefix: new HarmonyMethod(typeof(HoeRadiusPlugin), nameof(PlacePiecePrefix)));
        }

        private static void PlacePiecePrefix(Piece piece)
        {
            TerrainOp op = piece.GetComponent<TerrainOp>();
            if (op != null)
            {
                op.m_settings.m_levelRadius = _radius.Value;
                op.m_settings.m_raiseRadius = _radius.Value;
                op.m_settings.m_smoothRadius = _radius.Value;
                op.m_settings.m_paintRadius = _radius.Value;
            }
        }
    }
}
