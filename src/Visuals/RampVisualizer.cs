/*
 * Draws a lazily created, scene-persistent ramp preview along a path of points. For each segment
 * it draws a thin slope-coloured centre line and, where the segment has enough horizontal length,
 * a rectangular outline of the ramp width. A path of three or more points can first be smoothed
 * with a Catmull-Rom spline that is written into one shared static buffer. Renderers are pooled by
 * segment index, and pool entries beyond the current segment count are disabled instead of
 * destroyed. The inputs of the last draw are cached, so repeated calls with unchanged points,
 * width, flags and colours return early, and Hide clears that cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmarterHoe.Visuals;

public class RampVisualizer : MonoBehaviour
{
    private static RampVisualizer _instance;
    public static RampVisualizer Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("SmarterHoe_RampVisualizer");
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<RampVisualizer>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Returns the current instance without creating one, unlike Instance.
    /// </summary>
    public static RampVisualizer InstanceIfExists => _instance;

    private Material _mat;

    /// <summary>
    /// Entry i of each pool draws path segment i. Both pools only grow, so the longest path drawn
    /// so far sets how many renderers exist.
    /// </summary>
    private readonly List<LineRenderer> _segmentRenderers = new List<LineRenderer>();
    private readonly List<LineRenderer> _centerSegmentRenderers = new List<LineRenderer>();
    private LineRenderer _centerRenderer;

    // Shared spline scratch buffer, rebuilt in place every time a curved ramp is generated.
    private static readonly List<Vector3> _splineBuffer = new List<Vector3>();

    /// <summary>
    /// A snapshot of the last drawn inputs, compared by ShowMultiRamp to skip rebuilding.
    /// _isRampShowing is false after Hide, which forces the next call to redraw.
    /// </summary>
    private readonly List<Vector3> _lastRawPoints = new List<Vector3>();
    private float _lastRampWidth;
    private bool _lastUseCurvedSpline;
    private bool _lastDynamicSlopeColor;
    private Color? _lastBorderColor;
    private Color? _lastCenterColor;
    private bool _isRampShowing;

    /// <summary>
    /// The material is built here because both pool helpers assign _mat to every renderer they
    /// create.
    /// </summary>
    private void Awake()
    {
        // Find an unlit material
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        _mat = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));

        GameObject centerObj = new GameObject("RampCenter");
        centerObj.transform.SetParent(transform);
        _centerRenderer = centerObj.AddComponent<LineRenderer>();
        _centerRenderer.material = _mat;
        _centerRenderer.startColor = new Color(0.4f, 1f, 0.3f, 0.85f);
        _centerRenderer.endColor = new Color(1f, 0.9f, 0.2f, 0.85f);
        _centerRenderer.startWidth = 0.1f;
        _centerRenderer.endWidth = 0.1f;
        _centerRenderer.positionCount = 0;
        _centerRenderer.useWorldSpace = true;
        _centerRenderer.enabled = false;
    }

    /// <summary>
    /// Grows the pool until the index exists. For example, a pool of count 2 asked for index 4
    /// gains three renderers, named 2 to 4. The colour is reset on every call, and positions are
    /// left to the caller.
    /// </summary>
    private LineRenderer GetOrCreateCenterSegmentRenderer(int index, Color color)
    {
        while (_centerSegmentRenderers.Count <= index)
        {
            GameObject go = new GameObject($"RampCenterSegment_{_centerSegmentRenderers.Count}");
            go.transform.SetParent(transform);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.material = _mat;
            lr.startWidth = 0.1f;
            lr.endWidth = 0.1f;
            lr.positionCount = 0;
            lr.useWorldSpace = true;
            lr.enabled = false;
            _centerSegmentRenderers.Add(lr);
        }
        LineRenderer centerSegLr = _centerSegmentRenderers[index];
        centerSegLr.startColor = color;
        centerSegLr.endColor = color;
        return centerSegLr;
    }

    /// <summary>
    /// Same pooling as the centre segments, with wider 0.14 m lines for the outline.
    /// </summary>
    private LineRenderer GetOrCreateSegmentRenderer(int index, Color borderColor)
    {
        while (_segmentRenderers.Count <= index)
        {
            GameObject go = new GameObject($"RampSegment_{_segmentRenderers.Count}");
            go.transform.SetParent(transform);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.material = _mat;
            lr.startWidth = 0.14f;
            lr.endWidth = 0.14f;
            lr.positionCount = 0;
            lr.useWorldSpace = true;
            lr.enabled = false;
            _segmentRenderers.Add(lr);
        }
        LineRenderer borderLr = _segmentRenderers[index];
        borderLr.startColor = borderColor;
        borderLr.endColor = borderColor;
        return borderLr;
    }

    /// <summary>Evaluates a Catmull-Rom spline curve point.</summary>
    public static Vector3 GetCatmullRomPosition(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        // The uniform cubic Catmull-Rom form: t = 0 yields p1 and t = 1 yields p2, while p0 and p3
        // only shape the tangents.
        float t2 = t * t;
        float t3 = t2 * t;
        return 0.5f * ((2f * p1) +
                       (-p0 + p2) * t +
                       (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                       (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }

    /// <summary>
    /// Builds the subdivided Catmull-Rom spline path into the shared static <see cref="_splineBuffer"/>
    /// (cleared first) instead of allocating a fresh list every call. The returned list is only valid
    /// until the next call; copy if needed.
    /// </summary>
    public static List<Vector3> GenerateCatmullRomSpline(List<Vector3> waypoints)
    {
        // The buffer is static, so every caller gets the same list. A path returned earlier
        // changes when this runs again.
        _splineBuffer.Clear();

        if (waypoints == null || waypoints.Count < 2)
        {
            return _splineBuffer;
        }
        // Two points cannot be curved, so they are copied unchanged and form a straight line.
        if (waypoints.Count == 2)
        {
            _splineBuffer.AddRange(waypoints);
            return _splineBuffer;
        }

        int count = waypoints.Count;

        for (int i = 0; i < count - 1; i++)
        {
            // At each end a phantom neighbour is made by reflecting the adjacent point. For
            // example, w0 = (0,0,0) and w1 = (2,0,0) give p0 = (-2,0,0), so the curve leaves w0
            // heading toward w1.
            Vector3 p0 = i == 0 ? (waypoints[0] * 2f - waypoints[1]) : waypoints[i - 1];
            Vector3 p1 = waypoints[i];
            Vector3 p2 = waypoints[i + 1];
            Vector3 p3 = i + 2 < count ? waypoints[i + 2] : (waypoints[count - 1] * 2f - waypoints[count - 2]);

            float dist = Vector3.Distance(p1, p2);
            // About one sample per 1.2 m, and never fewer than 3. For example, 6 m gives 5
            // samples, and 2 m rounds to 2, which is raised to 3.
            int subdivs = Mathf.Max(3, Mathf.RoundToInt(dist / 1.2f));

            // t runs from 0 up to but not including 1, so a span's end is not repeated; it is
            // emitted as the next span's t = 0.
            for (int j = 0; j < subdivs; j++)
            {
                float t = j / (float)subdivs;
                _splineBuffer.Add(GetCatmullRomPosition(t, p0, p1, p2, p3));
            }
        }

        // The last waypoint is added explicitly, because no span ever reaches t = 1.
        _splineBuffer.Add(waypoints[count - 1]);
        return _splineBuffer;
    }

    public void ShowMultiRamp(List<Vector3> rawPoints, float rampWidth, Color? borderColor = null, Color? centerColor = null, bool useCurvedSpline = true, bool dynamicSlopeColor = true)
    {
        // Fewer than two points cannot form a segment, so any earlier ramp is hidden.
        if (rawPoints == null || rawPoints.Count < 2)
        {
            Hide();
            return;
        }

        // Skip the rebuild when the inputs are the same as the ones last drawn.
        if (_isRampShowing &&
            Mathf.Abs(rampWidth - _lastRampWidth) < 0.001f &&
            useCurvedSpline == _lastUseCurvedSpline &&
            dynamicSlopeColor == _lastDynamicSlopeColor &&
            borderColor == _lastBorderColor &&
            centerColor == _lastCenterColor &&
            rawPoints.Count == _lastRawPoints.Count)
        {
            bool sameGeometry = true;
            for (int i = 0; i < rawPoints.Count; i++)
            {
                // A point counts as moved once it is more than 1 cm away from its last position.
                if ((rawPoints[i] - _lastRawPoints[i]).sqrMagnitude > 0.0001f)
                {
                    sameGeometry = false;
                    break;
                }
            }
            if (sameGeometry)
            {
                return;
            }
        }

        // The points are copied into the cache rather than kept by reference, so later changes to
        // the caller's list still count as movement.
        _lastRawPoints.Clear();
        _lastRawPoints.AddRange(rawPoints);
        _lastRampWidth = rampWidth;
        _lastUseCurvedSpline = useCurvedSpline;
        _lastDynamicSlopeColor = dynamicSlopeColor;
        _lastBorderColor = borderColor;
        _lastCenterColor = centerColor;
        _isRampShowing = true;

        // With curving enabled and three or more points, path is the shared spline buffer;
        // otherwise it is the caller's own list.
        List<Vector3> path = (useCurvedSpline && rawPoints.Count >= 3)
            ? GenerateCatmullRomSpline(rawPoints)
            : rawPoints;

        Color borderDefault = borderColor ?? new Color(0.2f, 0.9f, 1f, 0.95f);
        Color centerDefault = centerColor ?? new Color(0.4f, 1f, 0.3f, 0.85f);

        // Centre lines use the 0.18 m lift and outlines the 0.15 m lift, so centre lines sit above
        // the outlines.
        Vector3 offsetUp = Vector3.up * 0.15f;
        Vector3 offsetBorderUp = Vector3.up * 0.18f;

        int targetSegments = path.Count - 1;

        if (_centerRenderer != null)
        {
            _centerRenderer.enabled = false;
        }

        for (int i = 0; i < targetSegments; i++)
        {
            Vector3 s = path[i];
            Vector3 e = path[i + 1];
            Color segmentSlopeColor = centerDefault;

            if (dynamicSlopeColor)
            {
                // The slope angle is atan2(|dy|, horizontal distance) in degrees, so climbing and
                // descending colour the same. For example, dx = 3, dz = 4 and dy = 5 give a
                // horizontal distance of 5 and an angle of 45°. Segments under 0.05 m horizontally
                // get 0°.
                float dx = e.x - s.x;
                float dz = e.z - s.z;
                float dy = e.y - s.y;
                float horizontalDist = Mathf.Sqrt(dx * dx + dz * dz);
                float absGradeY = Mathf.Abs(dy);
                float angleDeg = (horizontalDist > 0.05f) ? Mathf.Atan2(absGradeY, horizontalDist) * Mathf.Rad2Deg : 0f;
                segmentSlopeColor = Plugin.GetSlopeColor(angleDeg, centerDefault.a);
            }

            LineRenderer centerSegLr = GetOrCreateCenterSegmentRenderer(i, segmentSlopeColor);
            centerSegLr.positionCount = 2;
            centerSegLr.SetPosition(0, s + offsetBorderUp);
            centerSegLr.SetPosition(1, e + offsetBorderUp);
            centerSegLr.enabled = true;

            // The horizontal direction of the segment is used, so the outline stays level across a
            // sloped segment.
            Vector2 planarDir = new Vector2(e.x - s.x, e.z - s.z);
            float mag = planarDir.magnitude;
            // Below 5 cm of horizontal length the direction is unreliable, so no border is drawn
            // for this segment, and a border renderer left at this index is switched off.
            if (mag >= 0.05f)
            {
                planarDir /= mag;
                // Rotating (x, z) to (-z, x) gives the sideways axis. For a direction of (1, 0),
                // with rampWidth 3.5, the corners sit at z ± 1.75 from each end.
                Vector2 perp = new Vector2(-planarDir.y, planarDir.x);
                float halfWidth = rampWidth * 0.5f;

                Vector3 ptLeftFront = s - new Vector3(perp.x * halfWidth, 0, perp.y * halfWidth) + offsetUp;
                Vector3 ptRightFront = s + new Vector3(perp.x * halfWidth, 0, perp.y * halfWidth) + offsetUp;
                Vector3 ptLeftBack = e - new Vector3(perp.x * halfWidth, 0, perp.y * halfWidth) + offsetUp;
                Vector3 ptRightBack = e + new Vector3(perp.x * halfWidth, 0, perp.y * halfWidth) + offsetUp;

                LineRenderer borderLr = GetOrCreateSegmentRenderer(i, borderDefault);
                // Five positions trace leftFront, leftBack, rightBack, rightFront and back to
                // leftFront, closing the rectangle.
                borderLr.positionCount = 5;
                borderLr.SetPosition(0, ptLeftFront);
                borderLr.SetPosition(1, ptLeftBack);
                borderLr.SetPosition(2, ptRightBack);
                borderLr.SetPosition(3, ptRightFront);
                borderLr.SetPosition(4, ptLeftFront);
                borderLr.enabled = true;
            }
            else if (i < _segmentRenderers.Count)
            {
                _segmentRenderers[i].enabled = false;
            }
        }

        // Pool entries past the current segment count are disabled, so a shorter path leaves no
        // stale segments behind.
        for (int i = targetSegments; i < _centerSegmentRenderers.Count; i++)
        {
            _centerSegmentRenderers[i].enabled = false;
        }

        for (int i = targetSegments; i < _segmentRenderers.Count; i++)
        {
            _segmentRenderers[i].enabled = false;
        }
    }

    /// <summary>
    /// Builds a fresh two-point list on every call. The cache compares contents, so repeated
    /// identical endpoints still skip the rebuild.
    /// </summary>
    public void ShowRamp(Vector3 start, Vector3 end, float rampWidth, Color? borderColor = null, Color? centerColor = null, bool dynamicSlopeColor = true)
    {
        ShowMultiRamp(new List<Vector3> { start, end }, rampWidth, borderColor, centerColor, false, dynamicSlopeColor);
    }

    // Keeps the older two-point API for backwards compatibility
    public void ShowLine(Vector3 start, Vector3 end)
    {
        // Uses a 3.5 m width, the default colours and slope colouring.
        ShowRamp(start, end, 3.5f);
    }

    public void Hide()
    {
        // Clearing the cache makes the next ShowMultiRamp redraw even when its inputs match the
        // last ones. The pooled renderers are only emptied and disabled, so later draws reuse
        // them.
        _isRampShowing = false;
        _lastRawPoints.Clear();
        if (_centerRenderer != null)
        {
            _centerRenderer.positionCount = 0;
            _centerRenderer.enabled = false;
        }

        foreach (LineRenderer lr in _centerSegmentRenderers)
        {
            if (lr != null)
            {
                lr.positionCount = 0;
                lr.enabled = false;
            }
        }

        foreach (LineRenderer lr in _segmentRenderers)
        {
            if (lr != null)
            {
                lr.positionCount = 0;
                lr.enabled = false;
            }
        }
    }
}
