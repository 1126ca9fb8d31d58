/*
 * Draws a lazily created, scene-persistent preview for picking two ground points: one line from
 * the anchor to the second point or to the aimed point, a fainter aim line, and a 12-segment ring
 * at each chosen point. Awake builds one shared material and four disabled child LineRenderers.
 * Show then rewrites their positions and colours on every call, and Hide empties and disables them
 * all. Once a second point exists, the line and both rings share a colour derived from the slope
 * between the two points.
 */
using UnityEngine;

namespace SmarterHoe.Visuals;

/// <summary>
/// In-world preview for the Measuring Rod: a line between the two selected points and a ring marker at
/// each end.
/// </summary>
public class MeasureVisualizer : MonoBehaviour
{
    private static MeasureVisualizer _instance;
    public static MeasureVisualizer Instance
    {
        get
        {
            // Unity's overloaded == also treats a destroyed component as null, so a visualizer
            // destroyed by other code is rebuilt on the next access. DontDestroyOnLoad keeps it
            // across scene loads.
            if (_instance == null)
            {
                GameObject go = new GameObject("SmarterHoe_MeasureVisualizer");
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<MeasureVisualizer>();
            }
            return _instance;
        }
    }

    private Material _mat;
    private LineRenderer _mainLine;
    private LineRenderer _aimLine;
    private LineRenderer _markerA;
    private LineRenderer _markerB;

    private const int MarkerSegments = 12;
    private const float MarkerRadius = 0.45f;

    private void Awake()
    {
        // Falls back to a second shader and then to a built-in one, so a material exists even when
        // the first shaders are not found.
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        _mat = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));

        // The material must be built first, because CreateChildLine assigns _mat to each renderer.
        _mainLine = CreateChildLine("Measure_Main", 0.1f);
        _aimLine = CreateChildLine("Measure_Aim", 0.05f);
        _markerA = CreateChildLine("Measure_MarkerA", 0.07f);
        _markerB = CreateChildLine("Measure_MarkerB", 0.07f);
    }

    /// <summary>
    /// Each renderer is parented to this object, so it is destroyed with it. It starts disabled
    /// with no points, so nothing is drawn until Show or DrawMarker fills it.
    /// </summary>
    private LineRenderer CreateChildLine(string name, float width)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.material = _mat;
        lr.startWidth = width;
        lr.endWidth = width;
        lr.positionCount = 0;
        lr.useWorldSpace = true;
        lr.enabled = false;
        return lr;
    }

    /// <summary>
    /// Draws a ring around the anchor point and a line to either the second point (if set) or the
    /// current aim point, plus (once the second point is down) a matching ring around it.
    /// </summary>
    /// <param name="anchor">First selected point.</param>
    /// <param name="second">Second selected point, or <c>null</c>.</param>
    /// <param name="aim">The ground point the player is currently aiming at.</param>
    public void Show(Vector3 anchor, Vector3? second, Vector3? aim)
    {
        bool hasSecond = second.HasValue;
        Vector3 secondPos = second ?? default;
        // With a second point, the slope result's first item picks the colour through
        // Plugin.GetSlopeColor. Without one, a fixed light cyan is used, since there is no slope
        // yet.
        Color markerColor = hasSecond
            ? Plugin.GetSlopeColor(Plugin.CalculateSlope(anchor, secondPos).Item1, 0.95f)
            : new Color(0.53f, 1f, 1f, 0.95f);

        if (_mainLine != null)
        {
            // The end is the second point if set, otherwise the aim point, otherwise the anchor
            // itself, which gives a zero-length line.
            Vector3 mainEnd = hasSecond ? secondPos : aim ?? anchor;
            _mainLine.startColor = markerColor;
            _mainLine.endColor = markerColor;
            _mainLine.positionCount = 2;
            // Every point is lifted 0.05 m, so the line sits just above the ground points rather
            // than exactly on them.
            _mainLine.SetPosition(0, anchor + Vector3.up * 0.05f);
            _mainLine.SetPosition(1, mainEnd + Vector3.up * 0.05f);
            _mainLine.enabled = true;
        }

        if (_aimLine != null)
        {
            // Shown only before a second point exists and only when the aim is more than 0.2 m
            // from the anchor (0.2² = 0.04). It then overlays the main line as a thin translucent
            // white line.
            if (!hasSecond && aim.HasValue && Vector3.SqrMagnitude(aim.Value - anchor) > 0.04f)
            {
                _aimLine.startColor = new Color(1f, 1f, 1f, 0.35f);
                _aimLine.endColor = new Color(1f, 1f, 1f, 0.35f);
                _aimLine.positionCount = 2;
                _aimLine.SetPosition(0, anchor + Vector3.up * 0.05f);
                _aimLine.SetPosition(1, aim.Value + Vector3.up * 0.05f);
                _aimLine.enabled = true;
            }
            else
            {
                _aimLine.positionCount = 0;
                _aimLine.enabled = false;
            }
        }

        DrawMarker(_markerA, anchor, markerColor);
        // Passing null hides the second ring until a second point is chosen.
        DrawMarker(_markerB, hasSecond ? secondPos : (Vector3?)null, markerColor);
    }

    /// <summary>
    /// Draws a flat circle of radius 0.45 m in the XZ plane. Its 13 positions make 12 steps of 30°,
    /// and the last one lands on the first to close the ring; for example, i = 3 gives an angle of
    /// π/2 and an offset of about (0, 0, 0.45).
    /// </summary>
    private static void DrawMarker(LineRenderer lr, Vector3? center, Color color)
    {
        if (lr == null)
        {
            return;
        }
        if (!center.HasValue)
        {
            lr.positionCount = 0;
            lr.enabled = false;
            return;
        }

        Vector3 c = center.Value + Vector3.up * 0.05f;
        lr.startColor = color;
        lr.endColor = color;
        lr.positionCount = MarkerSegments + 1;
        for (int i = 0; i <= MarkerSegments; i++)
        {
            float angle = i / (float)MarkerSegments * Mathf.PI * 2f;
            lr.SetPosition(i, c + new Vector3(Mathf.Cos(angle) * MarkerRadius, 0f, Mathf.Sin(angle) * MarkerRadius));
        }
        lr.enabled = true;
    }

    /// <summary>Clears every line/marker. Safe to call repeatedly.</summary>
    public void Hide()
    {
        // Each renderer is null-checked on its own, so a renderer destroyed elsewhere does not
        // stop the others from being cleared.
        if (_mainLine != null)
        {
            _mainLine.positionCount = 0;
            _mainLine.enabled = false;
        }
        if (_aimLine != null)
        {
            _aimLine.positionCount = 0;
            _aimLine.enabled = false;
        }
        if (_markerA != null)
        {
            _markerA.positionCount = 0;
            _markerA.enabled = false;
        }
        if (_markerB != null)
        {
            _markerB.positionCount = 0;
            _markerB.enabled = false;
        }
    }
}
