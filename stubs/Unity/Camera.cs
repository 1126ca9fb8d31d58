// Stand-in for Unity's Camera and Screen: rays from the camera's transform through the view.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private const float VerticalFieldOfView = 60f;

        public static Camera main
        {
            get
            {
                // No tags are set here, so the main camera is simply the first one made.
                return Object.Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
            }
        }

        // (0.5, 0.5) is the centre of the view, straight along the camera's forward axis.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tanHalf = (float)Math.Tan(VerticalFieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((pos.x * 2f - 1f) * tanHalf * aspect, (pos.y * 2f - 1f) * tanHalf, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
