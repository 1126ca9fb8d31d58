/*
 * Draws the brush footprint as a 64-segment circle with Unity LineRenderers: one outline follows
 * the ground under the brush, and a second sits flat at the locked altitude when one is given. A
 * lazily created singleton on a DontDestroyOnLoad GameObject owns both renderers and a material it
 * creates in Awake. Show rebuilds the points only when the center, radius, locked altitude, colour
 * or width have changed since the last call. Hide clears both lines and resets the cached flag, so
 * the next Show always redraws.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SmarterHoe.Visuals
{
    public class CircleBrushVisualizer : MonoBehaviour
    {
        /// <summary>
        /// Created on first access to Instance and kept across scene loads.
        /// </summary>
        private static CircleBrushVisualizer _instance;
        private Material _mat;

        private LineRenderer _terrainOutline;
        private LineRenderer _planeOutline;

        private const int Segments = 64;
        /// <summary>
        /// Must equal Segments + 1: the loops run i from 0 to Segments inclusive, and the extra
        /// point at 2π repeats the first to close the loop.
        /// </summary>
        private const int TotalPoints = 65;
        /// <summary>
        /// Shared unit-circle lookup tables, so Show does no trig calls.
        /// </summary>
        private static readonly float[] _cosTable;
        private static readonly float[] _sinTable;

        /// <summary>
        /// Inputs from the last rebuild, compared in Show to skip redundant work.
        /// </summary>
        private Vector3 _lastCenter;
        private float _lastRadius;
        private float? _lastLockedAltitude;
        private Color _lastColor;
        private float _lastWidth;
        private bool _isShowing;

        public static CircleBrushVisualizer Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("SmarterHoe_CircleVisualizer");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<CircleBrushVisualizer>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The angle step is 2π / 64 ≈ 0.098 rad (5.625°); i = 16 gives π/2, so cos 0 and sin 1.
        /// </summary>
        static CircleBrushVisualizer()
        {
            _cosTable = new float[TotalPoints];
            _sinTable = new float[TotalPoints];
            float stepRad = (2f * Mathf.PI) / Segments;
            for (int i = 0; i <= Segments; i++)
            {
                float angle = i * stepRad;
                _cosTable[i] = Mathf.Cos(angle);
                _sinTable[i] = Mathf.Sin(angle);
            }
        }

        private void Awake()
        {
            // Falls back from Sprites/Default to Unlit/Color, and then to Hidden/Internal-Colored
            // if neither is found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _mat = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));

            // Outline 1: Hugging the terrain surface underlying the brush
            GameObject terrainObj = new GameObject("Circle_TerrainOutline");
            terrainObj.transform.SetParent(transform);
            _terrainOutline = terrainObj.AddComponent<LineRenderer>();
            ConfigureLineRenderer(_terrainOutline, 0.08f);

            // Outline 2: Dynamic Plane Outline fixed at the Locked Altitude
            GameObject planeObj = new GameObject("Circle_PlaneOutline");
            planeObj.transform.SetParent(transform);
            _planeOutline = planeObj.AddComponent<LineRenderer>();
            ConfigureLineRenderer(_planeOutline, 0.06f);
        }

        /// <summary>
        /// Both lines use world-space positions and start hidden and empty until Show fills them.
        /// </summary>
        private void ConfigureLineRenderer(LineRenderer lr, float width)
        {
            lr.material = _mat;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.positionCount = 0;
            lr.useWorldSpace = true;
            lr.numCornerVertices = 2;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
        }

        public void Show(Vector3 center, float radius, float? lockedAltitude = null)
        {
            // Guards against calls made before Awake has built the renderers.
            if (_terrainOutline == null) return;

            float brushWidth = Plugin.BrushIndicatorWidth;
            Color brushColor = Plugin.GetBrushIndicatorColor();

            // Skip recalculation if nothing changed since the last call
            if (_isShowing && _terrainOutline.enabled &&
                (center - _lastCenter).sqrMagnitude < 0.0001f &&
                Mathf.Abs(radius - _lastRadius) < 0.001f &&
                lockedAltitude == _lastLockedAltitude &&
                brushColor == _lastColor &&
                Mathf.Abs(brushWidth - _lastWidth) < 0.001f)
            {
                return;
            }

            _lastCenter = center;
            _lastRadius = radius;
            _lastLockedAltitude = lockedAltitude;
            _lastColor = brushColor;
            _lastWidth = brushWidth;
            _isShowing = true;

            // Update styling properties dynamically from config
            if (Mathf.Abs(_terrainOutline.startWidth - brushWidth) > 0.001f)
            {
                _terrainOutline.startWidth = brushWidth;
                _terrainOutline.endWidth = brushWidth;
            }
            _terrainOutline.startColor = brushColor;
            _terrainOutline.endColor = brushColor;

            // 1. Draw corridor outline hugging the terrain surface exactly under the brush
            _terrainOutline.positionCount = TotalPoints;

            // Generate 64-segment points using precomputed lookup tables
            for (int i = 0; i <= Segments; i++)
            {
                // Point i sits at angle i × 5.625° on the XZ plane; with radius 3.5 and i = 16 it
                // lands at (x, z + 3.5).
                float px = center.x + _cosTable[i] * radius;
                float pz = center.z + _sinTable[i] * radius;

                Vector3 target = new Vector3(px, center.y, pz);
                // Each point is moved to the ground height at its own XZ and lifted 6 cm, so the
                // line follows slopes under the brush.
                target.y = GetGroundY(target) + 0.06f;
                _terrainOutline.SetPosition(i, target);
            }
            _terrainOutline.enabled = true;

            // 2. Draw secondary outline fixed at the Locked Altitude only when locked
            if (lockedAltitude.HasValue && _planeOutline != null)
            {
                float planeY = lockedAltitude.Value + 0.05f;

                // The plane line always uses a fixed green and 75% of the brush width, so it stays
                // apart from the terrain line.
                Color planeColor = new Color(0.2f, 1f, 0.6f, 0.85f);
                float planeWidth = brushWidth * 0.75f;
                if (Mathf.Abs(_planeOutline.startWidth - planeWidth) > 0.001f)
                {
                    _planeOutline.startWidth = planeWidth;
                    _planeOutline.endWidth = planeWidth;
                }
                _planeOutline.startColor = planeColor;
                _planeOutline.endColor = planeColor;

                _planeOutline.positionCount = TotalPoints;

                for (int i = 0; i <= Segments; i++)
                {
                    float px = center.x + _cosTable[i] * radius;
                    float pz = center.z + _sinTable[i] * radius;
                    _planeOutline.SetPosition(i, new Vector3(px, planeY, pz));
                }
                _planeOutline.enabled = true;
            }
            else if (_planeOutline != null)
            {
                // With no locked altitude the plane line is emptied and hidden, so a stale ring
                // does not stay visible.
                _planeOutline.positionCount = 0;
                _planeOutline.enabled = false;
            }
        }

        private float GetGroundY(Vector3 pos)
        {
            // ZoneSystem's ground height is tried first; the raycast runs only if that is
            // unavailable or fails.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float groundY))
            {
                return groundY;
            }

            // The ray starts 25 m above pos and travels 50 m, so it only finds terrain or Default
            // surfaces within 25 m above or below pos.
            if (Physics.Raycast(pos + Vector3.up * 25f, Vector3.down, out var hit, 50f, LayerMask.GetMask("terrain", "Default")))
            {
                return hit.point.y;
            }

            // With no hit, the point keeps its input height.
            return pos.y;
        }

        public void Hide()
        {
            // Clearing this forces the next Show to rebuild even if its inputs match the last
            // call.
            _isShowing = false;

            if (_terrainOutline != null)
            {
                _terrainOutline.positionCount = 0;
                _terrainOutline.enabled = false;
            }
            if (_planeOutline != null)
            {
                _planeOutline.positionCount = 0;
                _planeOutline.enabled = false;
            }
        }
    }
}
