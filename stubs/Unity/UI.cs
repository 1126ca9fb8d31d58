// Stand-in for Unity's UI Graphic, CanvasRenderer and Image, and TextMeshPro's TMP_Text: UI components that hold their values.
namespace UnityEngine
{
    public sealed class CanvasRenderer
    {
        public float alpha { get; private set; } = 1f;

        public void SetAlpha(float alpha)
        {
            this.alpha = alpha;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public CanvasRenderer canvasRenderer { get; private set; } = new CanvasRenderer();

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            var copy = new CanvasRenderer();
            copy.SetAlpha(canvasRenderer.alpha);
            canvasRenderer = copy;
        }

        // Nothing is drawn over time here, so the fade lands on its final alpha at once.
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }
    }

    public class Image : Graphic
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
