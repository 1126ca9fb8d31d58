// Stand-in for Unity's UnityEngine.Rendering enums and SystemInfo: a graphics device is always reported.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Vulkan,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum BlendMode
    {
        SrcAlpha,
        OneMinusSrcAlpha,
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // The host is not headless as far as the plug-in's visuals are concerned.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }
}
