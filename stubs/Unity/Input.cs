// Stand-in for Unity's Input: keys, mouse buttons and the scroll wheel as the host sets them for a frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        // Pressed keys are released at the end of the next frame's step.
        private static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        private static float scroll;

        // Stand-in only: down and held this frame, up next frame.
        public static void Press(KeyCode key)
        {
            Hold(key);
            releaseNext.Add(key);
        }

        // Stand-in only: down this frame and held until released.
        public static void Hold(KeyCode key)
        {
            if (held.Add(key))
            {
                down.Add(key);
            }
        }

        // Stand-in only: up this frame.
        public static void Release(KeyCode key)
        {
            if (held.Remove(key))
            {
                up.Add(key);
            }
        }

        // Stand-in only: the scroll wheel turns by this amount for one frame.
        public static void SetScroll(float amount)
        {
            scroll = amount;
        }

        // Called by Frame.Step once the frame has run: one-frame input ends, pressed keys go up for the next frame.
        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            scroll = 0f;
            foreach (KeyCode key in releaseNext)
            {
                Release(key);
            }
            releaseNext.Clear();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        private static bool GetKeyUp(KeyCode key) => up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? scroll : 0f;
    }
}
