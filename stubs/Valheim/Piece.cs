// Stand-in for the game's Piece: something the player can build, with its cost, station and placement rules.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
    }

    [System.Flags]
    public enum UsageTagFlags
    {
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canRotate = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_allowAltGroundPlacement;
    public bool m_noInWater;
    public bool m_noClipping;
    public bool m_allowedInDungeons;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_harvest;
    public float m_harvestRadius;
    public long m_creator;

    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
    }

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0;
    }
}
