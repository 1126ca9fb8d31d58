using UnityEngine;
using UnityEngine.Rendering;

namespace SmarterHoe.Visuals;

/// <summary>
/// Translucent preview of the pillar / hole that a Raise operation would produce: a cylinder for
/// round brushes or a box for square ones, extending up or down from the ground point. Digging
/// (negative height) is tinted orange; an out-of-reach target uses the invalid tint.
/// </summary>
public class RaiseCylinderVisualizer : MonoBehaviour
{
    private GameObject _cylinderObj;
    private Renderer _cylinderRenderer;
    private GameObject _boxObj;
    private Renderer _boxRenderer;
    private Material _material;

    /// <summary>True while the volume preview is being shown.</summary>
    public bool IsVisible { get; private set; }

    /// <summary>
    /// Moves, resizes, recolours and shows the preview.
    /// </summary>
    /// <param name="groundPos">The ground point the pillar starts from.</param>
    /// <param name="rotation">Box orientation (used for the square shape only).</param>
    /// <param name="shape">Pillar footprint — round cylinder or square box.</param>
    /// <param name="radius">Footprint radius in metres (at least 0.5).</param>
    /// <param name="height">Vertical extent — negative for a downward pillar/hole, positive for buildup.</param>
    /// <param name="inReach">Whether the target is currently within reach.</param>
    /// <param name="validColor">Tint while reachable.</param>
    /// <param name="invalidColor">Tint while out of reach.</param>
    /// <param name="validAlpha">Opacity while reachable</param>
    /// <param name="invalidAlpha">Opacity while out of reach</param>
    public void SetVisuals(Vector3 groundPos, Quaternion rotation, BrushShape shape, float radius, float height, bool inReach, Color validColor, Color invalidColor, float validAlpha, float invalidAlpha)
    {
        // Objects are built on first use rather than in Awake, and rebuilt if they were destroyed.
        EnsureObjects();
        if (_material == null)
        {
            return;
        }

        // Height is floored at 5 cm so a zero height still gives a visible, non-degenerate slab.
        float absHeight = Mathf.Max(0.05f, Mathf.Abs(height));
        float absRadius = Mathf.Max(0.5f, radius);
        // The volume is centred half its height above or below the ground point so one face sits
        // on the ground: height -2 puts the centre at y - 1.
        float centerY = height < 0f ? -(absHeight * 0.5f) : absHeight * 0.5f;

        // Digging gets its own orange only while in reach; out of reach always uses the invalid
        // tint regardless of direction.
        Color color = inReach
            ? (height < 0 ? new Color(1f, 0.6f, 0.2f) : validColor)
            : invalidColor;
        // Alpha is taken from the parameters, not from the passed colours, and clamped to 0..1.
        color.a = Mathf.Clamp01(inReach ? validAlpha : invalidAlpha);
        // Both primitives share this one material, so recolouring here affects whichever shape is
        // shown.
        _material.color = color;

        // Only one primitive is active at a time; the other shape is switched off before this one
        // is shown.
        if (shape == BrushShape.Square)
        {
            if (_cylinderObj != null && _cylinderObj.activeSelf)
            {
                _cylinderObj.SetActive(false);
            }
            if (_boxObj != null)
            {
                _boxObj.transform.position = new Vector3(groundPos.x, groundPos.y + centerY, groundPos.z);
                _boxObj.transform.rotation = rotation;
                // Unity's cube primitive is 1 m on each side, so scale equals the full size:
                // radius 1.5 gives a 3 m wide box.
                _boxObj.transform.localScale = new Vector3(absRadius * 2f, absHeight, absRadius * 2f);
                if (!_boxObj.activeSelf)
                {
                    _boxObj.SetActive(true);
                }
            }
        }
        else
        {
            if (_boxObj != null && _boxObj.activeSelf)
            {
                _boxObj.SetActive(false);
            }
            if (_cylinderObj != null)
            {
                _cylinderObj.transform.position = new Vector3(groundPos.x, groundPos.y + centerY, groundPos.z);
                // A round footprint ignores the rotation, so it is reset to identity.
                _cylinderObj.transform.rotation = Quaternion.identity;
                // Unity's cylinder primitive is 2 m tall, so its Y scale is half the height;
                // radius 1.5 with height 4 gives scale (3, 2, 3).
                _cylinderObj.transform.localScale = new Vector3(absRadius * 2f, absHeight * 0.5f, absRadius * 2f);
                if (!_cylinderObj.activeSelf)
                {
                    _cylinderObj.SetActive(true);
                }
            }
        }

        IsVisible = true;
    }

    /// <summary>Hides the pillar while keeping the meshes around for the next spawn.</summary>
    public void Hide()
    {
        if (_cylinderObj != null && _cylinderObj.activeSelf)
        {
            _cylinderObj.SetActive(false);
        }
        if (_boxObj != null && _boxObj.activeSelf)
        {
            _boxObj.SetActive(false);
        }
        IsVisible = false;
    }

    private void EnsureObjects()
    {
        if (_material == null)
        {
            // Each lookup may return null when the shader is absent, so several are tried in turn.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("UI/Default") ?? Shader.Find("Hidden/Internal-Colored");
            _material = shader != null ? new Material(shader) : new Material(Shader.Find("Hidden/Internal-Colored"));
            // Property writes are guarded because the chosen shader may not expose them.
            if (_material.HasProperty("_MainTex"))
            {
                _material.mainTexture = Texture2D.whiteTexture;
            }
            // Transparent blend, so the tinted column stays readable over terrain and doesn't
            // write depth.
            if (_material.HasProperty("_Mode"))
            {
                _material.SetFloat("_Mode", 3f);
            }
            if (_material.HasProperty("_SrcBlend"))
            {
                _material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            }
            if (_material.HasProperty("_DstBlend"))
            {
                _material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            }
            if (_material.HasProperty("_ZWrite"))
            {
                _material.SetInt("_ZWrite", 0);
            }
            // 3000 is Unity's Transparent queue, so the preview draws after opaque terrain.
            _material.renderQueue = 3000;
        }

        if (_cylinderObj == null)
        {
            _cylinderObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _cylinderObj.name = "SmarterHoe_RaiseCylinderPreview";
            _cylinderObj.transform.SetParent(transform);
            // The preview must not collide with anything.
            var pillarCollider = _cylinderObj.GetComponent<Collider>();
            if (pillarCollider != null)
            {
                Object.Destroy(pillarCollider);
            }
            _cylinderRenderer = _cylinderObj.GetComponent<Renderer>();
            if (_cylinderRenderer != null)
            {
                _cylinderRenderer.material = _material;
                _cylinderRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _cylinderRenderer.receiveShadows = false;
            }
            // New primitives start hidden until SetVisuals places them.
            _cylinderObj.SetActive(false);
        }

        if (_boxObj == null)
        {
            _boxObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _boxObj.name = "SmarterHoe_RaiseBoxPreview";
            _boxObj.transform.SetParent(transform);
            var squareCollider = _boxObj.GetComponent<Collider>();
            if (squareCollider != null)
            {
                Object.Destroy(squareCollider);
            }
            _boxRenderer = _boxObj.GetComponent<Renderer>();
            if (_boxRenderer != null)
            {
                _boxRenderer.material = _material;
                _boxRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _boxRenderer.receiveShadows = false;
            }
            _boxObj.SetActive(false);
        }
    }

    /// <summary>
    /// The material is created with new and is not owned by any asset, so it is destroyed along
    /// with the primitives.
    /// </summary>
    private void OnDestroy()
    {
        if (_cylinderObj != null)
        {
            Object.Destroy(_cylinderObj);
            _cylinderObj = null;
        }
        if (_boxObj != null)
        {
            Object.Destroy(_boxObj);
            _boxObj = null;
        }
        if (_material != null)
        {
            Object.Destroy(_material);
            _material = null;
        }
    }
}
