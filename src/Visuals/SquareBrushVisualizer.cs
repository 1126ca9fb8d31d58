/*
 * Draws a square brush outline that hugs the ground, plus an optional flat square at a locked
 * altitude. A lazily created singleton lives on a GameObject that persists across scene loads.
 * Awake creates one shared material and two child LineRenderers. Show rebuilds their points only
 * when its inputs or the configured width and color change beyond small tolerances. Hide empties
 * both renderers and clears the showing flag, so the next Show always rebuilds.
 */
using SmarterHoe;
using UnityEngine;
using UnityEngine.Rendering;

namespace SmarterHoe.Visuals
{
    public class SquareBrushVisualizer : MonoBehaviour
    {
        private static SquareBrushVisualizer _instance;
        /// <summary>
        /// Creates the host object on first access, or after Unity has destroyed it. Awake runs
        /// inside AddComponent, so the renderers exist before the instance is returned.
        /// </summary>
        public static SquareBrushVisualizer Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("SmarterHoe_SquareVisualizer");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<SquareBrushVisualizer>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// One material shared by both renderers.
        /// </summary>
        private Material _mat;
        private LineRenderer _terrainOutline;
        private LineRenderer _planeOutline;

        private const int SegmentsPerSide = 8;
        /// <summary>
        /// Must equal SegmentsPerSide*4+1. A smaller value would make the side loops write past
        /// positionCount.
        /// </summary>
        private const int TotalPoints = 33; // (8 * 4) + 1 closing point

        // Cache coordinates to avoid expensive LineRenderer math every frame
        private Vector3 _lastCenter;
        /// <summary>
        /// Inputs of the last rebuild, compared by Show's early-out check.
        /// </summary>
        private Quaternion _lastRotation;
        private float _lastRadius;
        private float? _lastLockedAltitude;
        private Color _lastColor;
        private float _lastWidth;
        /// <summary>
        /// Set false by Hide so that the next Show rebuilds even with identical inputs.
        /// </summary>
        private bool _isShowing;

        private void Awake()
        {
            // Shader fallback order is Sprites/Default, then Unlit/Color, then
            // Hidden/Internal-Colored.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _mat = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));

            var terrainGo = new GameObject("Square_TerrainOutline");
            terrainGo.transform.SetParent(transform);
            _terrainOutline = terrainGo.AddComponent<LineRenderer>();
            // These starting widths are replaced by the configured width on the first Show.
            ConfigureLineRenderer(_terrainOutline, 0.08f);

            var planeGo = new GameObject("Square_PlaneOutline");
            planeGo.transform.SetParent(transform);
            _planeOutline = planeGo.AddComponent<LineRenderer>();
            ConfigureLineRenderer(_planeOutline, 0.06f);
        }

        /// <summary>
        /// World-space points make positions absolute, not relative to the child transform. Each
        /// renderer starts empty and disabled until Show fills it.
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

        /// <summary>
        /// Radius is half the side length, so radius 2 draws a 4×4 square. Rotation turns the
        /// square about the center in the horizontal plane.
        /// </summary>
        public void Show(Vector3 center, Quaternion rotation, float radius, float? lockedAltitude = null)
        {
            if (_terrainOutline == null) return;

            float currentWidth = Plugin.BrushIndicatorWidth;
            Color currentColor = Plugin.GetBrushIndicatorColor();

            // Early-out check: only rebuild the LineRenderer geometry if parameters have changed
            if (_isShowing && _terrainOutline.enabled &&
                Vector3.SqrMagnitude(center - _lastCenter) < 0.0001f &&
                Quaternion.Angle(rotation, _lastRotation) < 0.05f &&
                Mathf.Abs(radius - _lastRadius) < 0.001f &&
                lockedAltitude == _lastLockedAltitude &&
                currentColor == _lastColor &&
                Mathf.Abs(currentWidth - _lastWidth) < 0.001f)
            {
                // Skips the rebuild when the center moved less than 0.01 units (squared 0.0001),
                // rotation changed less than 0.05°, radius and width changed less than 0.001, and
                // altitude and color are exactly equal. Two null altitudes count as equal.
                return;
            }

            // The cache is updated before the rebuild, so the next call compares against these
            // values.
            _lastCenter = center;
            _lastRotation = rotation;
            _lastRadius = radius;
            _lastLockedAltitude = lockedAltitude;
            _lastColor = currentColor;
            _lastWidth = currentWidth;
            _isShowing = true;

            // Config settings for visuals
            if (Mathf.Abs(_terrainOutline.startWidth - currentWidth) > 0.001f)
            {
                _terrainOutline.startWidth = currentWidth;
                _terrainOutline.endWidth = currentWidth;
            }
            _terrainOutline.startColor = currentColor;
            _terrainOutline.endColor = currentColor;

            // The square spans -radius to +radius on both local axes.
            float halfSize = radius;
            _terrainOutline.positionCount = TotalPoints;
            int index = 0;

            // Side 1: Bottom (-Z) - Left to Right (-X to X)
            for (int i = 0; i < SegmentsPerSide; i++)
            {
                // t runs from 0 to 7/8, so each side stops one step before its end corner and the
                // next side starts there. With radius 2, x takes the values -2, -1.5 … 1.5.
                float t = i / (float)SegmentsPerSide;
                float x = Mathf.Lerp(-halfSize, halfSize, t);
                float z = -halfSize;
                Vector3 worldPos = center + rotation * new Vector3(x, 0f, z);
                // Height is replaced by the ground height plus 0.06, so the line follows the
                // terrain and sits slightly above it.
                worldPos.y = GetGroundY(worldPos) + 0.06f;
                _terrainOutline.SetPosition(index++, worldPos);
            }

            // Side 2: Right (X) - Bottom to Top (-Z to Z)
            for (int i = 0; i < SegmentsPerSide; i++)
            {
                float t = i / (float)SegmentsPerSide;
                float x = halfSize;
                float z = Mathf.Lerp(-halfSize, halfSize, t);
                Vector3 worldPos = center + rotation * new Vector3(x, 0f, z);
                worldPos.y = GetGroundY(worldPos) + 0.06f;
                _terrainOutline.SetPosition(index++, worldPos);
            }

            // Side 3: Top (Z) - Right to Left (X to -X)
            for (int i = 0; i < SegmentsPerSide; i++)
            {
                float t = i / (float)SegmentsPerSide;
                float x = Mathf.Lerp(halfSize, -halfSize, t);
                float z = halfSize;
                Vector3 worldPos = center + rotation * new Vector3(x, 0f, z);
                worldPos.y = GetGroundY(worldPos) + 0.06f;
                _terrainOutline.SetPosition(index++, worldPos);
            }

            // Side 4: Left (-X) - Top to Bottom (Z to -Z)
            for (int i = 0; i < SegmentsPerSide; i++)
            {
                float t = i / (float)SegmentsPerSide;
                float x = -halfSize;
                float z = Mathf.Lerp(halfSize, -halfSize, t);
                Vector3 worldPos = center + rotation * new Vector3(x, 0f, z);
                worldPos.y = GetGroundY(worldPos) + 0.06f;
                _terrainOutline.SetPosition(index++, worldPos);
            }

            // Close the loop
            Vector3 closePos = center + rotation * new Vector3(-halfSize, 0f, -halfSize);
            // Repeats the first corner as point 32 to close the loop.
            closePos.y = GetGroundY(closePos) + 0.06f;
            _terrainOutline.SetPosition(index, closePos);
            _terrainOutline.enabled = true;

            // Plane altitude outline with distinct color when an altitude is locked
            if (lockedAltitude.HasValue && _planeOutline != null)
            {
                // The flat outline needs only its four corners plus a repeat. It sits 0.05 above
                // the locked altitude, in a fixed green at 0.75 of the configured width.
                float planeY = lockedAltitude.Value + 0.05f;
                Color planeCol = new Color(0.2f, 1f, 0.6f, 0.85f);
                float planeWidth = currentWidth * 0.75f;
                if (Mathf.Abs(_planeOutline.startWidth - planeWidth) > 0.001f)
                {
                    _planeOutline.startWidth = planeWidth;
                    _planeOutline.endWidth = planeWidth;
                }
                _planeOutline.startColor = planeCol;
                _planeOutline.endColor = planeCol;

                _planeOutline.positionCount = 5;
                Vector3 c0 = center + rotation * new Vector3(-halfSize, 0f, -halfSize); c0.y = planeY;
                Vector3 c1 = center + rotation * new Vector3(halfSize, 0f, -halfSize); c1.y = planeY;
                Vector3 c2 = center + rotation * new Vector3(halfSize, 0f, halfSize); c2.y = planeY;
                Vector3 c3 = center + rotation * new Vector3(-halfSize, 0f, halfSize); c3.y = planeY;
                _planeOutline.SetPosition(0, c0);
                _planeOutline.SetPosition(1, c1);
                _planeOutline.SetPosition(2, c2);
                _planeOutline.SetPosition(3, c3);
                _planeOutline.SetPosition(4, c0);
                _planeOutline.enabled = true;
            }
            else if (_planeOutline != null)
            {
                // Without a locked altitude, the plane outline is emptied and disabled.
                _planeOutline.positionCount = 0;
                _planeOutline.enabled = false;
            }
        }

        /// <summary>
        /// Tries ZoneSystem's ground height first. If that fails, it casts a ray from 25 units
        /// above straight down for 50 units on the terrain and Default layers. That covers 25 above
        /// and below the input height, and the input height is returned if nothing is hit.
        /// </summary>
        private float GetGroundY(Vector3 pos)
        {
            // Fast path: Use Valheim's native built-in ZoneSystem collider heightmap (no raycast collider overhead)
            if (ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.GetGroundHeight(pos, out float h))
                {
                    return h;
                }
            }
            
            // Fallback: Cast a small ray to find the terrain
            if (Physics.Raycast(pos + Vector3.up * 25f, Vector3.down, out RaycastHit hit, 50f, LayerMask.GetMask("terrain", "Default")))
            {
                return hit.point.y;
            }
            return pos.y;
        }

        /// <summary>
        /// Empties and disables both renderers and resets _isShowing, forcing a full rebuild on the
        /// next Show.
        /// </summary>
        public void Hide()
        {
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
