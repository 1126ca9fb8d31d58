// Stand-in only (no Unity counterpart): the host's frame step that runs the behaviours as Unity's player loop would.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Frame
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            GUI.Drawn.Clear();

            List<MonoBehaviour> behaviours = Running();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.started && b.isActiveAndEnabled && !b.destroyed)
                {
                    b.started = true;
                    Object.SendMessage(b, "Start");
                }
            }
            Run(behaviours, "Update");
            Run(behaviours, "LateUpdate");
            // OnGUI runs once a frame here; Unity calls it once per GUI event, several times a
            // frame.
            Run(behaviours, "OnGUI");

            // Coroutines resume after OnGUI here; Unity resumes them between Update and
            // LateUpdate.
            foreach (MonoBehaviour b in Running())
            {
                foreach (Coroutine c in b.coroutines.ToArray())
                {
                    c.Step(Time.time);
                    if (c.finished)
                    {
                        b.coroutines.Remove(c);
                    }
                }
            }
            Input.EndFrame();
        }

        private static List<MonoBehaviour> Running()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b.awoken && b.isActiveAndEnabled).ToList();
        }

        private static void Run(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                // Something earlier in the frame may have destroyed or disabled it.
                if (b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    Object.SendMessage(b, message);
                }
            }
        }
    }
}
