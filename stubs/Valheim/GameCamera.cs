// Stand-in for the game's GameCamera: the player's camera, whose distance the mouse wheel zooms.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null)
        {
            m_camera = gameObject.AddComponent<Camera>();
        }
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>
    /// Only the zoom distance changes here, unlike the game's camera, which also follows and aims
    /// at the player.
    /// </summary>
    private void UpdateCamera(float dt)
    {
        float scroll = ZInput.GetMouseScrollWheel();
        m_distance = Mathf.Clamp(m_distance - scroll * m_zoomSens, m_minDistance, m_maxDistance);
    }
}
