/*
 * Builds and draws a grid of candidate planting spots around the cultivator's placement ghost.
 * UpdateGrid receives the player, piece, plant and ghost, snaps the grid center to nearby crops,
 * lays out points on a rotated square or circular lattice and checks each point with
 * ValidatePoint. It then hands out the available seeds nearest-first and draws a ground-hugging
 * boundary line and tinted ghost copies. The results stay in CurrentPoints and the counters, where
 * GetPlantablePoints can read them, until Hide clears them. Static caches for layer masks, biomes,
 * heightmaps, ground heights and crop colliders cut repeated lookups between frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SmarterHoe.Compatibility;

namespace SmarterHoe.Visuals
{
    /// <summary>
    /// Renders dynamic ghost model placements for the Farming Grid mode using native Valheim placement models.
    /// </summary>
    public class FarmingGridVisualizer : MonoBehaviour
    {
        private static FarmingGridVisualizer _instance;

        /// <summary>
        /// Lazily creates a persistent host object on first access. Unity's overloaded null check
        /// also treats a destroyed instance as null, so a new host is made if the old one was
        /// destroyed.
        /// </summary>
        public static FarmingGridVisualizer Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("SmarterHoe_FarmingGridVisualizer");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<FarmingGridVisualizer>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Points of the current grid, in radial order once AssignSeedsAndRender has sorted them.
        /// Entries are reused objects from _pointPool, so a reference a caller keeps is overwritten
        /// by later UpdateGrid calls.
        /// </summary>
        public readonly List<GridPlantPoint> CurrentPoints = new List<GridPlantPoint>();
        /// <summary>
        /// Backing store of GridPlantPoint objects. GetOrCreatePoint grows it and nothing shrinks
        /// it, so rebuilding the grid stops allocating once the largest grid so far has been
        /// reached.
        /// </summary>
        private readonly List<GridPlantPoint> _pointPool = new List<GridPlantPoint>(128);
        /// <summary>
        /// Reused result list of GetPlantablePoints; each call clears and refills it.
        /// </summary>
        private readonly List<GridPlantPoint> _plantablePointsBuffer = new List<GridPlantPoint>(64);
        
    #pragma warning disable CS0414
        private Material _lineMaterial;
    #pragma warning restore CS0414
        /// <summary>
        /// Boundary outline plus the parameters it was last drawn with. RenderBoundary compares
        /// against these to skip rewriting positions when nothing moved noticeably.
        /// </summary>
        private LineRenderer _boundaryLine;
        private Vector3 _lastBoundaryCenter = new Vector3(float.NaN, float.NaN, float.NaN);
        private Quaternion _lastBoundaryRot;
        private float _lastBoundaryExtent;
        private bool _lastBoundaryIsSquare;
        /// <summary>
        /// Forces the next RenderBoundary to rewrite positions. It starts set and is set again on
        /// re-enable, on a width change and by HideVisuals.
        /// </summary>
        private bool _boundaryDirty = true;

    #pragma warning disable CS0414
        /// <summary>
        /// One property block shared by every tint. ApplyGhostColor creates it on first use and
        /// refills it before each batch of SetPropertyBlock calls.
        /// </summary>
        private static MaterialPropertyBlock _propBlock = null;
    #pragma warning restore CS0414
        /// <summary>
        /// Shader property IDs are looked up once, so per-frame tinting avoids string lookups.
        /// </summary>
        private static readonly int _colorProp = Shader.PropertyToID("_Color");
        private static readonly int _emissionColorProp = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Pooled clone drawn at one extra grid point. LastColor and HasColor let ApplyGhostColor
        /// skip renderers that already carry the wanted color.
        /// </summary>
        private class GhostVisual
        {
            public GameObject GameObject;
            public Transform Transform;
            public Renderer[] Renderers = Array.Empty<Renderer>();
            public Color LastColor;
            public bool HasColor;
        }

        /// <summary>
        /// Clones for the points after the first. Clone i shows CurrentPoints[i + 1], because the
        /// player's own ghost shows point 0.
        /// </summary>
        private readonly List<GhostVisual> _ghostVisualPool = new List<GhostVisual>();
        /// <summary>
        /// Name of the object the pool was cloned from; a different name makes RenderGhosts destroy
        /// and rebuild the pool.
        /// </summary>
        private string _cachedPrefabName = "";
        /// <summary>
        /// Renderers of the player's own placement ghost and the tint last applied to them. The
        /// renderers are fetched again only when a different ghost object is passed in.
        /// </summary>
        private GameObject _cachedMainGhostObj;
        private Renderer[] _cachedMainGhostRenderers = Array.Empty<Renderer>();
        private Color _cachedMainGhostColor;
        private bool _cachedMainGhostHasColor;

        public int ActivePointCount => CurrentPoints.Count;
        public int ValidPointCount { get; private set; } = 0;
        /// <summary>
        /// Seed counts from the last UpdateGrid. Outside the counted cost mode, AvailableSeeds and
        /// InventorySeeds hold 999999 and ChestSeeds is 0; Hide resets all three to 0.
        /// </summary>
        public int AvailableSeeds { get; private set; } = 0;
        public int InventorySeeds { get; private set; } = 0;
        public int ChestSeeds { get; private set; } = 0;
        public bool HasAnySeed { get; private set; } = false;

        /// <summary>
        /// State of the last snap computation. GetSnappedGridCenter reuses _cachedSnapResult while
        /// the raw cursor, rotation, spacing and time stay within its thresholds, and the NaN
        /// center marks that no snap has run yet.
        /// </summary>
        private Vector3 _lastSnapRawCenter = new Vector3(float.NaN, float.NaN, float.NaN);
        private Quaternion _lastSnapRotation;
        private float _lastSnapSpacing;
        private float _lastSnapTime;
        private Vector3 _cachedSnapResult;
        /// <summary>
        /// Shared non-allocating overlap buffers: up to 256 colliders are considered for snapping
        /// and up to 16 for one grow-space test. Physics returns no hits beyond these sizes.
        /// </summary>
        private static readonly Collider[] _snapBuffer = new Collider[256];
        private static readonly Collider[] _growSpaceBuffer = new Collider[16];

        private static int _spaceMask = 0;
        public static int SpaceMask
        {
            get
            {
                // Zero means not yet computed; the mask is built from layer names on first use.
                if (_spaceMask == 0) 
                {
                    _spaceMask = LayerMask.GetMask(
                        "Default", 
                        "static_solid", 
                        "Default_small", 
                        "piece", 
                        "piece_nonsolid");
                }
                return _spaceMask;
            }
        }

        private static int _snapMask = 0;
        public static int SnapMask
        {
            get
            {
                if (_snapMask == 0)
                {
                    // Layers searched for existing plants and pickables when snapping.
                    _snapMask = LayerMask.GetMask("piece", "piece_nonsolid", "item", "Default");
                }
                return _snapMask;
            }
        }

        private static int _ghostLayer = -1;
        /// <summary>
        /// -1 marks a layer not yet looked up. NameToLayer also returns -1 for an unknown name,
        /// which ValidatePoint and RenderGhosts check before using the layer.
        /// </summary>
        public static int GhostLayer
        {
            get
            {
                if (_ghostLayer < 0)
                {
                    _ghostLayer = LayerMask.NameToLayer("ghost");
                }
                return _ghostLayer;
            }
        }

        private static int _groundRaycastMask = 0;
        public static int GroundRaycastMask
        {
            get
            {
                if (_groundRaycastMask == 0)
                {
                    // Layers hit by the downward fallback raycast in GetGroundYCached.
                    _groundRaycastMask = LayerMask.GetMask("terrain", "Default");
                }
                return _groundRaycastMask;
            }
        }

        /// <summary>
        /// Per-collider result of IsPlantOrCrop together with the time it was stored. Entries
        /// younger than 3 seconds are reused, and the whole dictionary is cleared once it holds
        /// more than 512 entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Collider, CropCacheEntry> _cropColliderCache = new System.Collections.Generic.Dictionary<Collider, CropCacheEntry>(256);

        private struct CropCacheEntry
        {
            public bool IsCrop;
            public Vector3 Position;
            public float CacheTime;
        }

        /// <summary>
        /// Holds up to four recently found heightmaps; when all four slots are used, the one with
        /// the oldest LastUsedFrame is replaced.
        /// </summary>
        private struct HeightmapCacheEntry
        {
            public Heightmap Heightmap;
            public float MinX, MaxX, MinZ, MaxZ;
            public int LastUsedFrame;
        }
        private static readonly HeightmapCacheEntry[] _heightmapCache = new HeightmapCacheEntry[4];
        private static int _heightmapCacheCount = 0;
        /// <summary>
        /// Single-entry biome cache keyed by a 4 m world cell.
        /// </summary>
        private static int _lastBiomeCellX = int.MinValue;
        private static int _lastBiomeCellZ = int.MinValue;
        private static Heightmap.Biome _lastCachedBiome = Heightmap.Biome.None;

        private struct GroundHeightEntry
        {
            public int KeyX, KeyZ;
            public float Height;
            public int LastUsedFrame;
        }
        /// <summary>
        /// Holds up to 64 ground heights keyed by 0.5 m cells, searched linearly and evicted by
        /// oldest LastUsedFrame. Entries have no time limit, so a height stays cached until its
        /// slot is reused.
        /// </summary>
        private static readonly GroundHeightEntry[] _groundHeightCache = new GroundHeightEntry[64];
        private static int _groundHeightCacheCount = 0;
        /// <summary>
        /// GroundCacheCellSizeInv is the reciprocal of the cell size and is the value the key
        /// computation multiplies by, so the two constants must be changed together.
        /// </summary>
        private const float GroundCacheCellSize = 0.5f;
        private const float GroundCacheCellSizeInv = 2f;

        /// <summary>
        /// Inputs of the last grid build, compared by UpdateGrid to decide whether the lattice must
        /// be rebuilt.
        /// </summary>
        private Vector3 _lastGridCenter = new Vector3(float.NaN, float.NaN, float.NaN);
        private Quaternion _lastGridRot;
        private float _lastGridRadius;
        private float _lastGridSpacing;
        private string _lastGridPlantName = "";
        /// <summary>
        /// An unchanged grid is revalidated at most once per this many frames; the frames in
        /// between reuse the previous validity results.
        /// </summary>
        private const int GridThrottleFrames = 3;
        private int _lastGridValidationFrame = -1;
        /// <summary>
        /// Set whenever CurrentPoints is refilled, so AssignSeedsAndRender sorts once per rebuild
        /// rather than on every call.
        /// </summary>
        private bool _pointsNeedResorting = false;
        /// <summary>
        /// Orders points by squared distance from the grid center. Seeds therefore go to the
        /// innermost points first, and the center point, at distance 0, lands at index 0.
        /// </summary>
        private static readonly Comparison<GridPlantPoint> RadialDistComparison = 
            (a, b) => (a.SqrDistFromCenter).CompareTo(b.SqrDistFromCenter);
        /// <summary>
        /// The circle outline has this many segments and therefore PerimeterSegments + 1 positions,
        /// with the last position closing the loop.
        /// </summary>
        private const int PerimeterSegments = 64;

        /// <summary>
        /// Sets up the boundary LineRenderer as a child using world-space positions, disabled until
        /// RenderBoundary first runs. The shader lookups fall back in order, ending with a built-in
        /// hidden shader.
        /// </summary>
        private void Awake()
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _lineMaterial = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));

            GameObject boundaryObj = new GameObject("FarmingGrid_Boundary");
            boundaryObj.transform.SetParent(transform);
            _boundaryLine = boundaryObj.AddComponent<LineRenderer>();
            _boundaryLine.material = _lineMaterial;
            _boundaryLine.startWidth = 0.08f;
            _boundaryLine.endWidth = 0.08f;
            _boundaryLine.numCornerVertices = 2;
            _boundaryLine.numCapVertices = 2;
            _boundaryLine.useWorldSpace = true;
            _boundaryLine.enabled = false;
        }

        /// <summary>
        /// Returns the pooled point at index, adding new points until the pool is long enough. The
        /// returned object keeps whatever values it had before, so the callers in this class set
        /// each field they rely on.
        /// </summary>
        private GridPlantPoint GetOrCreatePoint(int index)
        {
            while (_pointPool.Count <= index)
            {
                _pointPool.Add(new GridPlantPoint());
            }
            return _pointPool[index];
        }

        /// <summary>
        /// Spacing between grid points is twice the plant's grow radius plus 0.15 m, scaled by the
        /// user multiplier and clamped to at least 0.85 m. Without a usable grow radius, piece
        /// names containing a bush or berry word use 0.75 m and anything else uses 0.5 m.
        /// </summary>
        public float GetPlantSpacing(Plant plant, Piece piece = null)
        {
            float baseSpacing = 0.5f;
            if (plant != null && plant.m_growRadius > 0.05f)
            {
                baseSpacing = plant.m_growRadius;
            }
            else if (piece != null)
            {
                string pName = piece.name ?? "";
                if (pName.IndexOf("Bush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("Raspberry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("Blueberry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("Cloudberry", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    baseSpacing = 0.75f;
                }
            }

            // Example: a grow radius of 0.5 gives 0.5 * 2 + 0.15 = 1.15 m. A multiplier of 0.5
            // would turn that into 0.575, which the clamp below raises to 0.85.
            float targetSpacing = baseSpacing * 2.0f + 0.15f;
            // Multipliers of 0.1 or less are ignored and leave the spacing unscaled.
            if (Plugin.FarmingGridSpacingMultiplier > 0.1f)
            {
                targetSpacing *= Plugin.FarmingGridSpacingMultiplier;
            }
            return Mathf.Max(0.85f, targetSpacing);
        }

        /// <summary>
        /// Looks up the biome once per 4 m cell. Point (5.0, y, -1.0) falls in cell (1, -1), and
        /// any later point in that same cell returns the stored biome without calling
        /// WorldGenerator.
        /// </summary>
        private static Heightmap.Biome GetCachedBiome(Vector3 pt)
        {
            int cx = Mathf.FloorToInt(pt.x * 0.25f);
            int cz = Mathf.FloorToInt(pt.z * 0.25f);
            if (cx == _lastBiomeCellX && cz == _lastBiomeCellZ) return _lastCachedBiome;
            // Without a world generator the method returns None and does not record the cell, so
            // the lookup is tried again next time.
            if (WorldGenerator.instance == null) return Heightmap.Biome.None;
            _lastBiomeCellX = cx; _lastBiomeCellZ = cz;
            _lastCachedBiome = WorldGenerator.instance.GetBiome(pt);
            return _lastCachedBiome;
        }

        /// <summary>
        /// Checks the cached heightmaps with IsPointInside before falling back to
        /// Heightmap.FindHeightmap. A heightmap found that way is stored in a free slot or the
        /// least recently used one; a null result is not cached.
        /// </summary>
        private static Heightmap FindHeightmapCached(Vector3 pt)
        {
            int frame = Time.frameCount;
            for (int i = 0; i < _heightmapCacheCount; i++)
            {
                ref var entry = ref _heightmapCache[i];
                if (entry.Heightmap != null && entry.Heightmap.IsPointInside(pt, 0f))
                {
                    entry.LastUsedFrame = frame;
                    return entry.Heightmap;
                }
            }
            Heightmap hm = Heightmap.FindHeightmap(pt);
            if (hm != null)
            {
                float hmSize = hm.m_width * hm.m_scale;
                Vector3 hmPos = hm.transform.position;
                int slot;
                // Eviction picks the entry with the smallest LastUsedFrame, and ties go to the
                // lowest index.
                if (_heightmapCacheCount < _heightmapCache.Length)
                    slot = _heightmapCacheCount++;
                else
                {
                    slot = 0;
                    int oldest = _heightmapCache[0].LastUsedFrame;
                    for (int i = 1; i < _heightmapCache.Length; i++)
                        if (_heightmapCache[i].LastUsedFrame < oldest) { oldest = _heightmapCache[i].LastUsedFrame; slot = i; }
                }
                _heightmapCache[slot] = new HeightmapCacheEntry
                {
                    Heightmap = hm,
                    MinX = hmPos.x - hmSize * 0.5f,
                    MaxX = hmPos.x + hmSize * 0.5f,
                    MinZ = hmPos.z - hmSize * 0.5f,
                    MaxZ = hmPos.z + hmSize * 0.5f,
                    LastUsedFrame = frame
                };
            }
            return hm;
        }

        /// <summary>
        /// Returns the ground height for the 0.5 m cell containing pos, so every point in a cell
        /// shares one height. Example: x = 3.7 gives key 7, and x = -0.2 gives key -1 because
        /// FloorToInt rounds toward negative infinity.
        /// </summary>
        private static float GetGroundYCached(Vector3 pos)
        {
            int frame = Time.frameCount;
            int kx = Mathf.FloorToInt(pos.x * GroundCacheCellSizeInv);
            int kz = Mathf.FloorToInt(pos.z * GroundCacheCellSizeInv);
            for (int i = 0; i < _groundHeightCacheCount; i++)
            {
                ref var entry = ref _groundHeightCache[i];
                if (entry.KeyX == kx && entry.KeyZ == kz) { entry.LastUsedFrame = frame; return entry.Height; }
            }
            float y;
            // Heights come first from ZoneSystem. Failing that, a raycast runs from 10 m above pos
            // down 25 m against terrain and Default. If that also misses, pos.y is used unchanged.
            // Results from every source are cached the same way.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out y)) { }
            else
            {
                if (Physics.Raycast(pos + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 25f, GroundRaycastMask))
                    y = hit.point.y;
                else y = pos.y;
            }
            int slot;
            if (_groundHeightCacheCount < _groundHeightCache.Length)
                slot = _groundHeightCacheCount++;
            else
            {
                slot = 0; int oldest = _groundHeightCache[0].LastUsedFrame;
                for (int i = 1; i < _groundHeightCache.Length; i++)
                    if (_groundHeightCache[i].LastUsedFrame < oldest) { oldest = _groundHeightCache[i].LastUsedFrame; slot = i; }
            }
            _groundHeightCache[slot] = new GroundHeightEntry { KeyX = kx, KeyZ = kz, Height = y, LastUsedFrame = frame };
            return y;
        }

        /// <summary>
        /// Main entry point: recomputes the grid for the current ghost, moves the ghost to the
        /// snapped center, updates the seed counters and draws everything. A missing player, piece
        /// or ghost clears all state through Hide. A radius below one spacing uses a single point.
        /// Otherwise the lattice is rebuilt only when its inputs change and revalidated at most
        /// every GridThrottleFrames frames, while seeds are reassigned on every call.
        /// </summary>
        public void UpdateGrid(Player player, Piece piece, Plant plant, GameObject ghostObj)
        {
            if (player == null || piece == null || ghostObj == null)
            {
                Hide();
                return;
            }

            float plantSpacing = GetPlantSpacing(plant, piece);
            float effectiveRadius = Plugin.FarmingGridRadius;

            Vector3 cursorPos = ghostObj.transform.position;
            Quaternion cursorRot = ghostObj.transform.rotation;
            string plantPrefabName = plant != null ? plant.gameObject.name : piece.gameObject.name;

            Plugin.ResolvePlantSeedRequirement(player, piece, out string requiredItemName, out string requiredPrefabName, out int reqPerPlant);
            // Outside the BalancedSurvival cost mode, with the no-cost cheat on, or with no
            // required item, 999999 seeds are reported and chests are not counted.
            int inventoryCount = 999999;
            int chestCount = 0;
            int actualAvailableSeeds = 999999;
            if (Plugin.CultivatorCostMode == ResourceCostMode.BalancedSurvival && !player.NoCostCheat() && !string.IsNullOrEmpty(requiredItemName))
            {
                NearbyChestsCompat.CountSeedsBreakdown(player, requiredItemName, requiredPrefabName, out inventoryCount, out chestCount);
                actualAvailableSeeds = inventoryCount + chestCount;
            }
            InventorySeeds = inventoryCount;
            ChestSeeds = chestCount;
            AvailableSeeds = actualAvailableSeeds;

            // The fallback grow radius here is 0.5 m and feeds the ward query sizes; ValidatePoint
            // uses 0.35 m for its own space test.
            float growRadius = (plant != null && plant.m_growRadius > 0.05f) ? plant.m_growRadius : 0.5f;
            // Biome checks run only when the plant or piece restricts the biome and a world
            // generator exists.
            bool needsBiome = ((plant != null && plant.m_biome != Heightmap.Biome.None) || piece.m_onlyInBiome != Heightmap.Biome.None) && WorldGenerator.instance != null;
            bool isSquare = Plugin.BrushShape == BrushShape.Square;

            // Square brushes use 1.42 times the radius for the ward query, and maxQueryDist adds
            // one spacing and one grow radius on top. Example: circle radius 3, spacing 1.15 and
            // grow radius 0.5 give 3 + 1.15 + 0.5 = 4.65 m.
            float boxExtent = (isSquare ? effectiveRadius * 1.42f : effectiveRadius);
            float maxQueryDist = boxExtent + plantSpacing + growRadius;

            // When the radius is smaller than one spacing, the grid is a single point at the
            // snapped center, tinted directly on the player's ghost, with all pooled clones
            // hidden. This branch leaves the _lastGrid* fields and the validation frame untouched.
            if (effectiveRadius < plantSpacing)
            {
                CurrentPoints.Clear();
                _pointsNeedResorting = true;
                ValidPointCount = 0;

                Vector3 snappedCenter = GetSnappedGridCenter(cursorPos, cursorRot, plantSpacing, piece.gameObject.name);
                ghostObj.transform.position = snappedCenter;

                // When full-radius ward checks are on and access over the whole area is granted,
                // ValidatePoint skips its per-point ward test.
                bool skipWardCheckSingle = Plugin.CheckFullBrushRadiusForWards && Protection.WardProtectionManager.CheckAccess(player, snappedCenter, growRadius + 0.5f);
                bool isValid = ValidatePoint(player, piece, plant, snappedCenter, skipWardCheckSingle, needsBiome, out string invalidReason);
                bool hasSeed = actualAvailableSeeds >= reqPerPlant;

                var p = GetOrCreatePoint(0);
                p.Position = snappedCenter;
                p.Rotation = cursorRot;
                p.IsValid = isValid;
                p.HasSeed = hasSeed;
                // A lack of seeds replaces the validation reason here, even when the point is
                // valid.
                p.InvalidReason = hasSeed ? invalidReason : "Out of seeds";
                p.SqrDistFromCenter = 0f;

                CurrentPoints.Add(p);
                if (isValid) ValidPointCount = 1;
                HasAnySeed = hasSeed;

                var validColor = new Color(0.35f, 1f, 0.45f, 0.65f);
                var outOfSeedsColor = new Color(1f, 0.85f, 0.2f, 0.65f);
                var invalidColor = new Color(1f, 0.2f, 0.2f, 0.65f);
                // Green means valid with a seed, yellow means valid but short of seeds, and red
                // means invalid.
                Color activeColor = isValid ? (hasSeed ? validColor : outOfSeedsColor) : invalidColor;
                if (ghostObj != _cachedMainGhostObj)
                {
                    _cachedMainGhostObj = ghostObj;
                    _cachedMainGhostRenderers = ghostObj.GetComponentsInChildren<Renderer>(true);
                    _cachedMainGhostHasColor = false;
                }
                ApplyGhostColor(_cachedMainGhostRenderers, ref _cachedMainGhostColor, ref _cachedMainGhostHasColor, activeColor);

                for (int j = 0; j < _ghostVisualPool.Count; j++)
                {
                    if (_ghostVisualPool[j]?.GameObject != null && _ghostVisualPool[j].GameObject.activeSelf)
                    {
                        _ghostVisualPool[j].GameObject.SetActive(false);
                        _ghostVisualPool[j].HasColor = false;
                    }
                }

                // The square outline shrinks to half a spacing around the single point, while the
                // circle keeps the brush radius.
                RenderBoundary(snappedCenter, cursorRot, isSquare ? (plantSpacing * 0.5f) : effectiveRadius, isSquare);
                return;
            }

            // On the multi-point path, snapping moves the ghost so the lattice lines up with
            // existing crops.
            Vector3 gridCenter = GetSnappedGridCenter(cursorPos, cursorRot, plantSpacing, piece.gameObject.name);
            ghostObj.transform.position = gridCenter;

            bool skipWardCheck = Plugin.CheckFullBrushRadiusForWards && Protection.WardProtectionManager.CheckAccess(player, gridCenter, maxQueryDist);
            // Half the number of steps along each axis. Example: radius 3 and spacing 1.15 give
            // floor(2.6) = 2, so indices run -2..2 on a 5 x 5 lattice. The clamp keeps the value
            // between 1 and max(8, MaxBrushRadius / spacing).
            int maxHalfSteps = Mathf.Max(8, Mathf.FloorToInt(Plugin.MaxBrushRadius / plantSpacing));
            int halfSteps = Mathf.Clamp(Mathf.FloorToInt(effectiveRadius / plantSpacing), 1, maxHalfSteps);

            // Small thresholds ignore float noise. A change means more than 0.001 squared metres
            // of center movement, more than 0.5 degrees of rotation, more than 0.01 m of radius or
            // spacing difference, or a different plant prefab name.
            bool gridChanged = Vector3.SqrMagnitude(gridCenter - _lastGridCenter) > 0.001f ||
                               Quaternion.Angle(cursorRot, _lastGridRot) > 0.5f ||
                               Mathf.Abs(effectiveRadius - _lastGridRadius) > 0.01f ||
                               Mathf.Abs(plantSpacing - _lastGridSpacing) > 0.01f ||
                               plantPrefabName != _lastGridPlantName;
            int currentFrame = Time.frameCount;
            // The throttled path re-runs seed assignment only, so a change in seed count shows up
            // immediately without revalidating points. It leaves the validation frame alone, so a
            // cursor held still is still revalidated every few frames.
            if (!gridChanged && (currentFrame - _lastGridValidationFrame) < GridThrottleFrames && CurrentPoints.Count > 0)
            {
                AssignSeedsAndRender(player, piece, plant, ghostObj, actualAvailableSeeds, reqPerPlant, isSquare, halfSteps, plantSpacing, gridCenter, cursorRot, effectiveRadius);
                _lastGridCenter = gridCenter;
                _lastGridRot = cursorRot;
                _lastGridRadius = effectiveRadius;
                _lastGridSpacing = plantSpacing;
                _lastGridPlantName = plantPrefabName;
                return;
            }

            // On a rebuild, every lattice point gets its ground height and the squared distance
            // used later for sorting. Validity and seeds are reset here and filled in below.
            if (gridChanged)
            {
                CurrentPoints.Clear();
                _pointsNeedResorting = true;
                ValidPointCount = 0;
                // The circle keeps points within radius + 0.05 m. Example with radius 3 and
                // spacing 1.15: corner (2, 2) has 2.3² + 2.3² = 10.58 > 3.05² = 9.30 and is
                // dropped, so 21 of 25 points remain, while a square keeps all 25.
                float radiusSq = (effectiveRadius + 0.05f) * (effectiveRadius + 0.05f);
                int poolIndex = 0;
                for (int i = -halfSteps; i <= halfSteps; i++)
                {
                    for (int j = -halfSteps; j <= halfSteps; j++)
                    {
                        float dx = i * plantSpacing;
                        float dz = j * plantSpacing;
                        float sqrDist = dx * dx + dz * dz;
                        if (!isSquare && sqrDist > radiusSq) continue;
                        Vector3 worldPos = gridCenter + (cursorRot * new Vector3(dx, 0f, dz));
                        // Each point is dropped onto the ground at its own position, so the grid
                        // follows the terrain.
                        worldPos.y = GetGroundYCached(worldPos);
                        var p = GetOrCreatePoint(poolIndex++);
                        p.Position = worldPos; p.Rotation = cursorRot;
                        p.IsValid = false; p.HasSeed = false; p.InvalidReason = "";
                        p.SqrDistFromCenter = sqrDist;
                        CurrentPoints.Add(p);
                    }
                }
            }

            // Reached after a rebuild or once the throttle interval has passed. An unchanged grid
            // is revalidated in place, so new crops, wards or a moved player show up on its
            // points.
            int pointCount = CurrentPoints.Count;
            ValidPointCount = 0;
            for (int i = 0; i < pointCount; i++)
            {
                var p = CurrentPoints[i];
                bool isValid = ValidatePoint(player, piece, plant, p.Position, skipWardCheck, needsBiome, out string invalidReason);
                p.IsValid = isValid;
                p.InvalidReason = invalidReason;
                if (isValid) ValidPointCount++;
            }

            AssignSeedsAndRender(player, piece, plant, ghostObj, actualAvailableSeeds, reqPerPlant, isSquare, halfSteps, plantSpacing, gridCenter, cursorRot, effectiveRadius);
            _lastGridCenter = gridCenter; _lastGridRot = cursorRot;
            _lastGridRadius = effectiveRadius; _lastGridSpacing = plantSpacing;
            _lastGridPlantName = plantPrefabName;
            // Recording the validation frame starts a new throttle interval.
            _lastGridValidationFrame = currentFrame;
        }

        /// <summary>
        /// Sorts points nearest-first when needed, gives seeds to valid points in that order, then
        /// draws the boundary and ghosts. Both the throttled path and the full path of UpdateGrid
        /// call it.
        /// </summary>
        private void AssignSeedsAndRender(
            Player player,
            Piece piece,
            Plant plant,
            GameObject ghostObj,
            int availableSeeds,
            int reqPerPlant,
            bool isSquare,
            int halfSteps,
            float spacing,
            Vector3 gridCenter,
            Quaternion cursorRot,
            float radius)
        {
            // Re-sort by radial distance only when points/grid changed; cache avoids per-frame allocation
            if (_pointsNeedResorting)
            {
                // List.Sort is not stable, so points at equal distance may change their relative
                // order after a rebuild.
                CurrentPoints.Sort(RadialDistComparison);
                _pointsNeedResorting = false;
            }

            // Example: with 5 seeds, 1 per plant and 8 valid points, the 5 nearest valid points
            // get HasSeed and the other 3 get the Out of seeds reason. Invalid points are left as
            // they are.
            int seedsRemaining = availableSeeds;
            bool anySeedAssigned = false;

            for (int k = 0; k < CurrentPoints.Count; k++)
            {
                if (CurrentPoints[k].IsValid)
                {
                    if (seedsRemaining >= reqPerPlant)
                    {
                        CurrentPoints[k].HasSeed = true;
                        seedsRemaining -= reqPerPlant;
                        anySeedAssigned = true;
                    }
                    else
                    {
                        CurrentPoints[k].HasSeed = false;
                        CurrentPoints[k].InvalidReason = "Out of seeds";
                    }
                }
            }

            // True when at least one valid point received a seed.
            HasAnySeed = anySeedAssigned;

            // The square outline sits half a spacing outside the outermost points. Example:
            // halfSteps 2 and spacing 1.15 give 2.3 + 0.575 = 2.875 m.
            float boundaryExtent = isSquare ? (halfSteps * spacing) + (spacing * 0.5f) : radius;
            RenderBoundary(gridCenter, cursorRot, boundaryExtent, isSquare);

            // Runs after seed assignment because ghost colors depend on HasSeed.
            RenderGhosts(piece.gameObject, ghostObj);
        }

        /// <summary>
        /// Moves the grid center onto the lattice of the nearest existing plant or crop, so new
        /// rows line up with old ones. Holding either Shift key or turning snapping off returns the
        /// raw center, as does having no crop nearby.
        /// </summary>
        private Vector3 GetSnappedGridCenter(Vector3 rawCenter, Quaternion rotation, float spacing, string plantPrefabName)
        {
            if (!Plugin.FarmingGridSnapping || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                return rawCenter;
            }

            float now = Time.time;
            // A previous result is reused for up to 0.15 s while the cursor stays inside the
            // dead-zone, the rotation changes by less than 1 degree and the spacing stays the
            // same.
            if (!float.IsNaN(_lastSnapRawCenter.x) &&
                Vector3.SqrMagnitude(rawCenter - _lastSnapRawCenter) < 0.0064f && // 8cm dead-zone
                Quaternion.Angle(rotation, _lastSnapRotation) < 1.0f &&
                Mathf.Abs(spacing - _lastSnapSpacing) < 0.01f &&
                (now - _lastSnapTime) < 0.15f)
            {
                return _cachedSnapResult;
            }

            // The search radius is the larger of radius + 1.5 spacings and 3.5 spacings. Example:
            // radius 3 and spacing 1.15 give max(4.725, 4.025) = 4.725 m.
            float searchRadius = Mathf.Max(Plugin.FarmingGridRadius + (spacing * 1.5f), spacing * 3.50f);

            int count = Physics.OverlapSphereNonAlloc(rawCenter, searchRadius, _snapBuffer, SnapMask);

            Vector3? nearestPos = null;
            float minSqrDist = float.MaxValue;

            // The nearest crop is chosen by horizontal distance alone, ignoring height.
            for (int i = 0; i < count; i++)
            {
                if (IsPlantOrCrop(_snapBuffer[i], out Vector3 p))
                {
                    float sqrDist = (p.x - rawCenter.x) * (p.x - rawCenter.x) + 
                                    (p.z - rawCenter.z) * (p.z - rawCenter.z);
                    if (sqrDist < minSqrDist)
                    {
                        minSqrDist = sqrDist;
                        nearestPos = p;
                    }
                }
            }

            // Clearing the used slots keeps the static buffer from holding collider references
            // between calls.
            System.Array.Clear(_snapBuffer, 0, count);

            Vector3 result = rawCenter;
            if (nearestPos.HasValue)
            {
                Vector3 snapOrigin = nearestPos.Value;
                Vector3 offset = rawCenter - snapOrigin;

                // The offset is rotated into grid space, rounded to whole spacings and rotated
                // back. Example: spacing 1.15 and local offset (2.0, 0.4) round to (2.3, 0) from
                // the crop, giving origin + rotation * (2.3, 0, 0).
                Vector3 localOffset = Quaternion.Inverse(rotation) * offset;

                float snappedX = Mathf.Round(localOffset.x / spacing) * spacing;
                float snappedZ = Mathf.Round(localOffset.z / spacing) * spacing;

                Vector3 candidateCenter = snapOrigin + (rotation * new Vector3(snappedX, 0f, snappedZ));
                // The snapped center takes the ground height at its new position, not the cursor's
                // height.
                candidateCenter.y = GetGroundYCached(candidateCenter);

                if (Plugin.DebugLogging)
                {
                    Plugin.LogDebugAction($"FarmingGrid: Snapped grid to existing plant at {snapOrigin:F1} (Offset local: [{snappedX:F2}, {snappedZ:F2}], candidate: {candidateCenter:F1})");
                }

                result = candidateCenter;
            }

            // Both snapped and unsnapped results are stored for reuse.
            _lastSnapRawCenter = rawCenter;
            _lastSnapRotation = rotation;
            _lastSnapSpacing = spacing;
            _lastSnapTime = now;
            _cachedSnapResult = result;

            return result;
        }

        /// <summary>
        /// Tells whether a collider belongs to a plant or a qualifying pickable and returns that
        /// object's position. Ghost-layer colliders and the local player's placement ghost are
        /// rejected. Results, negative ones included, are cached per collider for 3 seconds.
        /// </summary>
        private static bool IsPlantOrCrop(Collider col, out Vector3 position)
        {
            position = Vector3.zero;
            if (col == null) return false;

            // Fast physical layer check for blueprint placement ghosts
            if (col.gameObject.layer == GhostLayer) return false;

            float now = Time.time;
            // Cached entries are used for 3 seconds from the moment they were stored.
            if (_cropColliderCache.TryGetValue(col, out var cached) && (now - cached.CacheTime < 3.0f))
            {
                position = cached.Position;
                return cached.IsCrop;
            }

            // Colliders sharing a root with the local player's placement ghost are not treated as
            // crops, so the grid does not snap to its own cursor.
            if (Player.m_localPlayer != null && Player.m_localPlayer.m_placementGhost != null)
            {
                Transform playerGhostRoot = Player.m_localPlayer.m_placementGhost.transform.root;
                if (col.transform.root == playerGhostRoot) return false;
            }

            // Any Plant on the collider or one of its parents counts as a crop.
            Plant plant = col.GetComponentInParent<Plant>();
            if (plant != null)
            {
                position = plant.transform.position;
                if (_cropColliderCache.Count > 512) _cropColliderCache.Clear();
                _cropColliderCache[col] = new CropCacheEntry { IsCrop = true, Position = position, CacheTime = now };
                return true;
            }

            Pickable pickable = col.GetComponentInParent<Pickable>();
            if (pickable != null)
            {
                string goName = pickable.gameObject.name;
                // A pickable counts unless its name starts with Pickable_Stone, Pickable_Branch or
                // Pickable_Flint and it is neither harvestable nor carries a Plant.
                if (pickable.m_harvestable || pickable.GetComponent<Plant>() != null || 
                    (!goName.StartsWith("Pickable_Stone") && !goName.StartsWith("Pickable_Branch") && !goName.StartsWith("Pickable_Flint")))
                {
                    position = pickable.transform.position;
                    if (_cropColliderCache.Count > 512) _cropColliderCache.Clear();
                    _cropColliderCache[col] = new CropCacheEntry { IsCrop = true, Position = position, CacheTime = now };
                    return true;
                }
            }

            // Negative results are cached as well, so scenery around the cursor is not examined
            // again on every snap.
            if (_cropColliderCache.Count > 512) _cropColliderCache.Clear();
            _cropColliderCache[col] = new CropCacheEntry { IsCrop = false, Position = Vector3.zero, CacheTime = now };
            return false;
        }

        /// <summary>
        /// Checks one point in this order: reach, water, cultivated ground, free space, biome and
        /// ward. The first failure sets reason and returns false, and a valid point has an empty
        /// reason.
        /// </summary>
        private bool ValidatePoint(Player player, Piece piece, Plant plant, Vector3 pt, bool skipWardCheck, bool checkBiome, out string reason)
        {
            reason = "";

            // Reach is measured in 3D from the player and extends the brush radius plus 0.5 m
            // beyond the longer of the game's and the plugin's reach. Example: 8 m and 5 m with
            // radius 3 give 11.5 m.
            float maxPlaceDist = Mathf.Max(player.m_maxPlaceDistance, Plugin.HoeReach) + Plugin.FarmingGridRadius + 0.5f;
            float maxReachSq = maxPlaceDist * maxPlaceDist;
            Vector3 plPos = player.transform.position;
            float pdx = plPos.x - pt.x, pdy = plPos.y - pt.y, pdz = plPos.z - pt.z;
            if (pdx*pdx + pdy*pdy + pdz*pdz > maxReachSq)
            {
                reason = "Out of reach";
                return false;
            }

            // Any plant, and any piece flagged as not allowed in water, fails below the zone's
            // water level.
            if (piece.m_noInWater || plant != null)
            {
                if (ZoneSystem.instance != null && pt.y < ZoneSystem.instance.m_waterLevel)
                {
                    reason = "Cannot plant underwater";
                    return false;
                }
            }

            // Cultivated ground is read from the heightmap covering the point, and a point with no
            // heightmap counts as uncultivated.
            if (piece.m_cultivatedGroundOnly || (plant != null && plant.m_needCultivatedGround))
            {
                Heightmap hm = FindHeightmapCached(pt);
                if (hm == null || !hm.IsCultivated(pt))
                {
                    reason = "Requires cultivated ground";
                    return false;
                }
            }

            // Space is tested with the plant's grow radius, or 0.35 m when it has none.
            float growRadius = (plant != null && plant.m_growRadius > 0.01f) ? plant.m_growRadius : 0.35f;

            // The game's own plant space mask is preferred, and SpaceMask is used when that mask
            // is zero.
            int spaceMask = Plant.m_spaceMask != 0 ? Plant.m_spaceMask : SpaceMask;
            // At most 16 overlaps are returned, and a single remaining collider is enough to fail
            // the point.
            int count = Physics.OverlapSphereNonAlloc(pt + Vector3.up * 0.2f, growRadius, _growSpaceBuffer, spaceMask);
            Transform playerGhostRoot = player.m_placementGhost != null ? player.m_placementGhost.transform.root : null;
            Transform localPlayerRoot = player.transform.root;

            // Ghost-layer colliders, the player's own hierarchy and the player's placement ghost
            // are ignored; any other collider in the sphere fails the point.
            for (int i = 0; i < count; i++)
            {
                Collider col = _growSpaceBuffer[i];
                if (col == null) continue;

                // Skip temporary placement ghosts (blueprints) and local player itself
                int ghostLayer = GhostLayer;
                if (ghostLayer != -1 && col.gameObject.layer == ghostLayer) continue;

                Transform colRoot = col.transform.root;
                if (colRoot == localPlayerRoot) continue;
                if (playerGhostRoot != null && colRoot == playerGhostRoot) continue;

                reason = "Needs more space to grow";
                // The buffer is cleared on both exits, so it holds no collider references
                // afterwards.
                System.Array.Clear(_growSpaceBuffer, 0, count);
                return false;
            }
            System.Array.Clear(_growSpaceBuffer, 0, count);

            Heightmap.Biome allowedBiome = (plant != null && plant.m_biome != Heightmap.Biome.None) ? plant.m_biome : piece.m_onlyInBiome;
            if (checkBiome && allowedBiome != Heightmap.Biome.None)
            {
                // Biomes are flags, so the point passes if its biome shares any bit with the
                // allowed set.
                if ((GetCachedBiome(pt) & allowedBiome) == Heightmap.Biome.None)
                {
                    reason = "Wrong biome for this plant";
                    return false;
                }
            }

            // The per-point ward test is skipped when UpdateGrid has already granted access for
            // the whole brush area.
            if (!skipWardCheck)
            {
                if (!Protection.WardProtectionManager.CheckAccess(player, pt, growRadius))
                {
                    reason = "Ward protection";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Draws the brush outline draped over the ground 5 cm up. Positions are rewritten only
        /// when the line was just enabled, its width changed, or the center, rotation, extent or
        /// shape moved past small thresholds.
        /// </summary>
        private void RenderBoundary(Vector3 center, Quaternion rotation, float extent, bool isSquare)
        {
            if (_boundaryLine == null) return;

            if (!_boundaryLine.enabled)
            {
                _boundaryLine.enabled = true;
                _boundaryDirty = true;
            }

            float width = Plugin.BrushIndicatorWidth;
            if (Mathf.Abs(_boundaryLine.startWidth - width) > 0.001f)
            {
                _boundaryLine.startWidth = width;
                _boundaryLine.endWidth = width;
                _boundaryDirty = true;
            }

            // The thresholds are 2 cm of center movement (0.0004 squared), 0.2 degrees of rotation
            // and 0.01 m of extent.
            if (!_boundaryDirty)
            {
                if (Vector3.SqrMagnitude(center - _lastBoundaryCenter) < 0.0004f &&
                    Quaternion.Angle(rotation, _lastBoundaryRot) < 0.2f &&
                    Mathf.Abs(extent - _lastBoundaryExtent) < 0.01f &&
                    isSquare == _lastBoundaryIsSquare)
                {
                    return;
                }
            }

            _lastBoundaryCenter = center;
            _lastBoundaryRot = rotation;
            _lastBoundaryExtent = extent;
            _lastBoundaryIsSquare = isSquare;
            _boundaryDirty = false;

            var indicatorColor = new Color(0.3f, 0.9f, 1f, 0.9f);
            _boundaryLine.startColor = indicatorColor;
            _boundaryLine.endColor = indicatorColor;

            // A square gets four sides of 4 samples each, every side starting at a corner and
            // stopping before the next, then a 17th point repeating the first corner to close the
            // loop. The intermediate samples let the line follow uneven ground.
            if (isSquare)
            {
                _boundaryLine.positionCount = 17;
                int idx = 0;

                for (int i = 0; i < 4; i++)
                {
                    float u = i / 4.0f;
                    Vector3 p = center + (rotation * new Vector3(Mathf.Lerp(-extent, extent, u), 0f, -extent));
                    p.y = GetGroundYCached(p) + 0.05f;
                    _boundaryLine.SetPosition(idx++, p);
                }
                for (int i = 0; i < 4; i++)
                {
                    float u = i / 4.0f;
                    Vector3 p = center + (rotation * new Vector3(extent, 0f, Mathf.Lerp(-extent, extent, u)));
                    p.y = GetGroundYCached(p) + 0.05f;
                    _boundaryLine.SetPosition(idx++, p);
                }
                for (int i = 0; i < 4; i++)
                {
                    float u = i / 4.0f;
                    Vector3 p = center + (rotation * new Vector3(Mathf.Lerp(extent, -extent, u), 0f, extent));
                    p.y = GetGroundYCached(p) + 0.05f;
                    _boundaryLine.SetPosition(idx++, p);
                }
                for (int i = 0; i < 4; i++)
                {
                    float u = i / 4.0f;
                    Vector3 p = center + (rotation * new Vector3(-extent, 0f, Mathf.Lerp(extent, -extent, u)));
                    p.y = GetGroundYCached(p) + 0.05f;
                    _boundaryLine.SetPosition(idx++, p);
                }

                Vector3 closePt = center + (rotation * new Vector3(-extent, 0f, -extent));
                closePt.y = GetGroundYCached(closePt) + 0.05f;
                _boundaryLine.SetPosition(idx, closePt);
            }
            else
            {
                // A circle gets PerimeterSegments + 1 positions, with the last, at 2π, landing on
                // the first. The circle is not rotated, since rotation does not change its
                // outline.
                _boundaryLine.positionCount = PerimeterSegments + 1;
                for (int i = 0; i <= PerimeterSegments; i++)
                {
                    float angle = (i / (float)PerimeterSegments) * Mathf.PI * 2.0f;
                    Vector3 p = center + new Vector3(Mathf.Cos(angle) * extent, 0f, Mathf.Sin(angle) * extent);
                    p.y = GetGroundYCached(p) + 0.05f;
                    _boundaryLine.SetPosition(i, p);
                }
            }
        }

        /// <summary>
        /// Places the player's ghost on the first point and pooled clones on the rest, each tinted
        /// by its state. Clones copy the main ghost when one is given, otherwise the piece prefab.
        /// The pool is rebuilt when that object's name changes and grows as needed, and surplus
        /// clones are hidden.
        /// </summary>
        private void RenderGhosts(GameObject basePrefab, GameObject mainGhost)
        {
            GameObject prefab = mainGhost != null ? mainGhost : basePrefab;
            if (prefab == null) return;

            string prefabName = prefab.name;
            if (_cachedPrefabName != prefabName)
            {
                for (int i = 0; i < _ghostVisualPool.Count; i++)
                {
                    if (_ghostVisualPool[i].GameObject != null)
                        Destroy(_ghostVisualPool[i].GameObject);
                }
                _ghostVisualPool.Clear();
                _cachedPrefabName = prefabName;
            }

            var validColor = new Color(0.35f, 1f, 0.45f, 0.65f);
            var outOfSeedsColor = new Color(1f, 0.85f, 0.2f, 0.65f);
            var invalidColor = new Color(1f, 0.2f, 0.2f, 0.65f);

            // After sorting, point 0 is the grid center, so the player's ghost stays on the
            // center.
            if (CurrentPoints.Count > 0 && mainGhost != null)
            {
                var p0 = CurrentPoints[0];
                mainGhost.transform.position = p0.Position;
                mainGhost.transform.rotation = p0.Rotation;

                Color activeColor = p0.IsValid ? (p0.HasSeed ? validColor : outOfSeedsColor) : invalidColor;
                if (mainGhost != _cachedMainGhostObj)
                {
                    _cachedMainGhostObj = mainGhost;
                    _cachedMainGhostRenderers = mainGhost.GetComponentsInChildren<Renderer>(true);
                    _cachedMainGhostHasColor = false;
                }
                ApplyGhostColor(_cachedMainGhostRenderers, ref _cachedMainGhostColor, ref _cachedMainGhostHasColor, activeColor);
            }

            // At most 625 clones are used, and points beyond that have no clone.
            int needed = Mathf.Clamp(CurrentPoints.Count - 1, 0, 625);

            while (_ghostVisualPool.Count < needed)
            {
                // While cloning, the prefab is deactivated and terrain operations and network view
                // init are suppressed globally, so the clone starts inactive and its components do
                // not run setup. The finally block restores all three settings even if Instantiate
                // throws.
                TerrainOp.m_forceDisableTerrainOps = true;
                ZNetView.m_forceDisableInit = true;

                bool wasActive = prefab.activeSelf;
                if (wasActive) prefab.SetActive(false);
                GameObject visualObj;
                try
                {
                    visualObj = Instantiate(prefab, transform);
                }
                finally
                {
                    if (wasActive) prefab.SetActive(true);
                    ZNetView.m_forceDisableInit = false;
                    TerrainOp.m_forceDisableTerrainOps = false;
                }

                visualObj.name = $"FarmingGrid_Ghost_{_ghostVisualPool.Count}";

                // Every component except transforms, renderers, mesh filters and LOD groups is
                // destroyed, leaving a visual-only copy.
                var components = visualObj.GetComponentsInChildren<Component>(true);
                for (int k = components.Length - 1; k >= 0; k--)
                {
                    var comp = components[k];
                    if (comp == null) continue;
                    if (comp is Transform || comp is Renderer || comp is MeshFilter || comp is LODGroup) continue;
                    DestroyImmediate(comp);
                }

                // Moving every child to the ghost layer keeps clones out of the crop search and
                // the grow-space test.
                var layer = GhostLayer;
                if (layer != -1)
                {
                    foreach (var t in visualObj.GetComponentsInChildren<Transform>(true))
                    {
                        t.gameObject.layer = layer;
                    }
                }

                // New clones stay hidden until the loop below assigns them a point.
                visualObj.SetActive(false);

                var ghost = new GhostVisual
                {
                    GameObject = visualObj,
                    Transform = visualObj.transform,
                    Renderers = visualObj.GetComponentsInChildren<Renderer>(true),
                    HasColor = false
                };
                _ghostVisualPool.Add(ghost);
            }

            // Clone i shows point i + 1. Clones without a point are deactivated and keep their
            // tint state.
            for (int i = 0; i < _ghostVisualPool.Count; i++)
            {
                var ghost = _ghostVisualPool[i];
                
                int pointIdx = i + 1;
                if (pointIdx < CurrentPoints.Count && i < 625)
                {
                    var p = CurrentPoints[pointIdx];
                    ghost.Transform.position = p.Position;
                    ghost.Transform.rotation = p.Rotation;

                    Color activeColor = p.IsValid ? (p.HasSeed ? validColor : outOfSeedsColor) : invalidColor;
                    ApplyGhostColor(ghost.Renderers, ref ghost.LastColor, ref ghost.HasColor, activeColor);

                    if (!ghost.GameObject.activeSelf)
                    {
                        ghost.GameObject.SetActive(true);
                    }
                }
                else
                {
                    if (ghost.GameObject.activeSelf)
                    {
                        ghost.GameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Tints renderers through a property block, setting _Color to the target and
        /// _EmissionColor to 30% of it, and skips the work when the same color was applied last
        /// time. Example: valid green (0.35, 1, 0.45, 0.65) gives an emission of (0.105, 0.3,
        /// 0.135, 0.195), alpha included.
        /// </summary>
        private static void ApplyGhostColor(Renderer[] renderers, ref Color lastColor, ref bool hasColor, Color targetColor)
        {
            if (hasColor && lastColor == targetColor) return;

            if (_propBlock == null) _propBlock = new MaterialPropertyBlock();
            _propBlock.SetColor(_colorProp, targetColor);
            _propBlock.SetColor(_emissionColorProp, targetColor * 0.3f);

            for (int j = 0; j < renderers.Length; j++)
            {
                var r = renderers[j];
                if (r != null)
                {
                    r.SetPropertyBlock(_propBlock);
                }
            }

            lastColor = targetColor;
            hasColor = true;
        }

        /// <summary>
        /// Returns the valid points that received a seed, in the current sorted order. The returned
        /// list is shared and refilled by the next call, so a caller that keeps it must copy it.
        /// </summary>
        public List<GridPlantPoint> GetPlantablePoints()
        {
            _plantablePointsBuffer.Clear();
            for (int i = 0; i < CurrentPoints.Count; i++)
            {
                if (CurrentPoints[i].IsValid && CurrentPoints[i].HasSeed)
                {
                    _plantablePointsBuffer.Add(CurrentPoints[i]);
                }
            }
            return _plantablePointsBuffer;
        }

        public int GetValidPointCount()
        {
            return ValidPointCount;
        }

        /// <summary>Hides only visual rendering (ghosts, boundary) while retaining algorithm state and points for action dispatch.</summary>
        public void HideVisuals()
        {
            if (_boundaryLine != null && _boundaryLine.enabled)
            {
                _boundaryLine.enabled = false;
            }
            // Marking the boundary dirty makes the next RenderBoundary rewrite its positions after
            // re-enabling the line.
            _boundaryDirty = true;

            if (_cachedMainGhostRenderers != null && _cachedMainGhostRenderers.Length > 0)
            {
                for (int i = 0; i < _cachedMainGhostRenderers.Length; i++)
                {
                    // A null block removes the tint from the player's ghost. Forgetting the object
                    // below makes the next render fetch its renderers again.
                    if (_cachedMainGhostRenderers[i] != null) _cachedMainGhostRenderers[i].SetPropertyBlock(null);
                }
            }
            _cachedMainGhostObj = null;
            _cachedMainGhostRenderers = Array.Empty<Renderer>();
            _cachedMainGhostHasColor = false;

            // Resetting HasColor makes ApplyGhostColor retint a clone when it is shown again.
            for (int i = 0; i < _ghostVisualPool.Count; i++)
            {
                if (_ghostVisualPool[i]?.GameObject != null && _ghostVisualPool[i].GameObject.activeSelf)
                {
                    _ghostVisualPool[i].GameObject.SetActive(false);
                    _ghostVisualPool[i].HasColor = false;
                }
            }
        }

        /// <summary>
        /// Clears points, counters and grid history, then hides the visuals. The next UpdateGrid
        /// rebuilds the grid, because the cleared plant name no longer matches and the empty point
        /// list rules out the throttled path.
        /// </summary>
        public void Hide()
        {
            CurrentPoints.Clear();
            _pointsNeedResorting = true;
            ValidPointCount = 0;
            AvailableSeeds = 0;
            InventorySeeds = 0;
            ChestSeeds = 0;
            HasAnySeed = false;
            _lastGridCenter = new Vector3(float.NaN, float.NaN, float.NaN);
            _lastGridPlantName = "";
            HideVisuals();
        }
    }
}
