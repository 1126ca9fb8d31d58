/*
 * Draws a flat marker at a fixed height. It has three nested outlines at a third, two thirds and
 * all of the brush radius, plus two crosshair lines. The outlines are circles, or squares turned
 * by an optional rotation when the plugin's brush shape is Square. A singleton is created on first
 * access on its own object, which is kept across scene loads. Awake builds the shared material and
 * both crosshair renderers, and ring renderers are added on first use. ShowLevelPlane rewrites
 * every point unless its inputs match the previous drawn call, and Hide empties and disables all
 * renderers and clears the showing flag so that the next show redraws.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SmarterHoe.Visuals
{
    /// <summary>
    /// Renders a level-plane marker at a locked altitude: three concentric brush outlines plus an X/Z crosshair.
    /// Line renderers are pooled and reused between calls.
    /// </summary>
    public class ElevationGridVisualizer : MonoBehaviour
    {
        private static ElevationGridVisualizer _instance;

        public static ElevationGridVisualizer Instance
        {
            get
            {
                // UnityEngine.Object overloads ==, so a destroyed instance also reads as null here
                // and a fresh object is built in its place.
                if (_instance == null)
                {
                    GameObject go = new GameObject("SmarterHoe_ElevationVisualizer");
                    DontDestroyOnLoad(go);
                    // AddComponent runs Awake at once, so the material and crosshair renderers
                    // exist before the instance is returned.
                    _instance = go.AddComponent<ElevationGridVisualizer>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Indexed by ring number and grown on demand; ShowLevelPlane only fills the first three.
        /// </summary>
        private readonly List<LineRenderer> _ringRenderers = new List<LineRenderer>();
        private Material _mat;
        private LineRenderer _crosshairRendererX;
        private LineRenderer _crosshairRendererZ;
        private const int Segments = 48;
        /// <summary>
        /// Fractions of the brush radius, inner to outer: a radius of 3 gives rings of 0.99, 1.98
        /// and 3.
        /// </summary>
        private static readonly float[] _ringRatios = { 0.33f, 0.66f, 1.0f };
        /// <summary>
        /// Both tables hold Segments + 1 entries, so the last point, at angle 2π, lands on the
        /// first and the circle closes.
        /// </summary>
        private static readonly float[] _cosTable = new float[Segments + 1];
        private static readonly float[] _sinTable = new float[Segments + 1];

        static ElevationGridVisualizer()
        {
            // With 48 segments each step is 7.5 degrees; the tables are filled once for all
            // instances.
            float angleStep = (2f * Mathf.PI) / Segments;
            for (int i = 0; i <= Segments; i++)
            {
                float angle = i * angleStep;
                _cosTable[i] = Mathf.Cos(angle);
                _sinTable[i] = Mathf.Sin(angle);
            }
        }

        /// <summary>
        /// Inputs of the last drawn call; they are compared only while _isShowing is true.
        /// </summary>
        private Vector3 _lastCenter = Vector3.zero;
        private float _lastAltitude;
        private float _lastRadius;
        private Color _lastColor = Color.clear;
        private Quaternion _lastRot;
        private bool _lastIsSquare = false;
        private bool _isShowing = false;

        private void Awake()
        {
            // One material is shared by every renderer; colour is set per renderer through its
            // start and end colours.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _mat = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));

            // Create distinct pooled line renderers for the horizontal plane crosshair (X and Z axes)
            GameObject goX = new GameObject("ElevationGrid_X");
            goX.transform.SetParent(transform);
            _crosshairRendererX = goX.AddComponent<LineRenderer>();
            ConfigureLineRenderer(_crosshairRendererX, 0.05f);

            GameObject goZ = new GameObject("ElevationGrid_Z");
            goZ.transform.SetParent(transform);
            _crosshairRendererZ = goZ.AddComponent<LineRenderer>();
            ConfigureLineRenderer(_crosshairRendererZ, 0.05f);
        }

        /// <summary>
        /// Each renderer draws in world space and starts disabled with no points, so nothing shows
        /// until ShowLevelPlane fills it.
        /// </summary>
        private void ConfigureLineRenderer(LineRenderer lr, float width)
        {
            lr.material = _mat;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.positionCount = 0;
            lr.useWorldSpace = true;
            lr.enabled = false;
        }

        private LineRenderer GetOrCreateRingRenderer(int index)
        {
            // Creates renderers until the index exists: asking for index 2 on an empty pool
            // creates three, each named by its pool position.
            while (_ringRenderers.Count <= index)
            {
                GameObject go = new GameObject($"ElevationRing_{_ringRenderers.Count}");
                go.transform.SetParent(transform);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                ConfigureLineRenderer(lr, 0.06f);
                _ringRenderers.Add(lr);
            }
            return _ringRenderers[index];
        }

        /// <summary>
        /// Shows the brush cross-section at the locked altitude, skipping the update when nothing has changed.
        /// </summary>
        public void ShowLevelPlane(Vector3 center, float lockedAltitude, float radius, Color planeColor, Quaternion? rotation = null)
        {
            // A null rotation means identity, so the squares and crosshair follow world X and Z.
            Quaternion rot = rotation ?? Quaternion.identity;
            // The shape is read on every call, so a change of brush shape alone forces a redraw.
            bool isSquare = Plugin.BrushShape == BrushShape.Square;

            // Cache check to prevent allocations during continuous mouse drag rendering
            if (_isShowing &&
                Vector3.SqrMagnitude(center - _lastCenter) < 0.0001f &&
                Mathf.Abs(lockedAltitude - _lastAltitude) < 0.001f &&
                Mathf.Abs(radius - _lastRadius) < 0.001f &&
                planeColor == _lastColor &&
                Quaternion.Angle(rot, _lastRot) < 0.05f &&
                isSquare == _lastIsSquare)
            {
                return;
            }

            _lastCenter = center;
            _lastAltitude = lockedAltitude;
            _lastRadius = radius;
            _lastColor = planeColor;
            _lastRot = rot;
            _lastIsSquare = isSquare;
            _isShowing = true;

            // 1. Setup the 3 concentric rings at fractions of the brush radius
            for (int i = 0; i < _ringRatios.Length; i++)
            {
                float ringRadius = radius * _ringRatios[i];
                LineRenderer lr = GetOrCreateRingRenderer(i);
                lr.startColor = planeColor;
                lr.endColor = planeColor;

                if (isSquare)
                {
                    // Corners are rotated about the center, then Y is overwritten so that every
                    // point lies 0.05 above the locked altitude. The fifth point repeats p0 to
                    // close the outline.
                    lr.positionCount = 5;
                    Vector3 p0 = center + rot * new Vector3(-ringRadius, 0f, -ringRadius);
                    p0.y = lockedAltitude + 0.05f;
                    Vector3 p1 = center + rot * new Vector3(ringRadius, 0f, -ringRadius);
                    p1.y = lockedAltitude + 0.05f;
                    Vector3 p2 = center + rot * new Vector3(ringRadius, 0f, ringRadius);
                    p2.y = lockedAltitude + 0.05f;
                    Vector3 p3 = center + rot * new Vector3(-ringRadius, 0f, ringRadius);
                    p3.y = lockedAltitude + 0.05f;

                    lr.SetPosition(0, p0);
                    lr.SetPosition(1, p1);
                    lr.SetPosition(2, p2);
                    lr.SetPosition(3, p3);
                    lr.SetPosition(4, p0);
                }
                else
                {
                    // Circles ignore rot because turning a circle about its center leaves it
                    // unchanged. For example j = 12 is 90 degrees, giving the point (center.x,
                    // altitude + 0.05, center.z + ringRadius).
                    lr.positionCount = Segments + 1;
                    for (int j = 0; j <= Segments; j++)
                    {
                        float x = center.x + _cosTable[j] * ringRadius;
                        float z = center.z + _sinTable[j] * ringRadius;
                        
                        lr.SetPosition(j, new Vector3(x, lockedAltitude + 0.05f, z));
                    }
                }
                lr.enabled = true;
            }

            // Deactivate any unused ring renderers
            for (int i = _ringRatios.Length; i < _ringRenderers.Count; i++)
            {
                _ringRenderers[i].enabled = false;
            }

            // 2. Setup crosshair lines along the plane's X and Z axes
            if (_crosshairRendererX != null)
            {
                _crosshairRendererX.startColor = planeColor;
                _crosshairRendererX.endColor = planeColor;
                _crosshairRendererX.positionCount = 2;
                
                // Each crosshair line spans the full radius on both sides of the center and turns
                // with rot. On a square brush it therefore meets the midpoints of the outer
                // square's sides.
                Vector3 pX_start = center + rot * new Vector3(-radius, 0f, 0f);
                pX_start.y = lockedAltitude + 0.05f;
                
                Vector3 pX_end = center + rot * new Vector3(radius, 0f, 0f);
                pX_end.y = lockedAltitude + 0.05f;

                _crosshairRendererX.SetPosition(0, pX_start);
                _crosshairRendererX.SetPosition(1, pX_end);
                _crosshairRendererX.enabled = true;
            }

            if (_crosshairRendererZ != null)
            {
                _crosshairRendererZ.startColor = planeColor;
                _crosshairRendererZ.endColor = planeColor;
                _crosshairRendererZ.positionCount = 2;
                
                Vector3 pZ_start = center + rot * new Vector3(0f, 0f, -radius);
                pZ_start.y = lockedAltitude + 0.05f;
                
                Vector3 pZ_end = center + rot * new Vector3(0f, 0f, radius);
                pZ_end.y = lockedAltitude + 0.05f;

                _crosshairRendererZ.SetPosition(0, pZ_start);
                _crosshairRendererZ.SetPosition(1, pZ_end);
                _crosshairRendererZ.enabled = true;
            }
        }

        public void Hide()
        {
            // Clearing the flag makes the next ShowLevelPlane redraw even when its inputs equal
            // the cached ones.
            _isShowing = false;
            if (_crosshairRendererX != null) { _crosshairRendererX.positionCount = 0; _crosshairRendererX.enabled = false; }
            if (_crosshairRendererZ != null) { _crosshairRendererZ.positionCount = 0; _crosshairRendererZ.enabled = false; }
            // Every pooled ring is emptied and disabled, including any past the three in use.
            for (int i = 0; i < _ringRenderers.Count; i++)
            {
                if (_ringRenderers[i] != null)
                {
                    _ringRenderers[i].positionCount = 0;
                    _ringRenderers[i].enabled = false;
                }
            }
        }
    }
}
