// Stand-in for Unity's Material, Shader, MaterialPropertyBlock and the texture/sprite types: they hold values only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        // No shaders are compiled here, so every named shader is available.
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        // Properties present on this material: those written so far.
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        private readonly Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => properties.TryGetValue(Shader.PropertyToID("_Color"), out object c) ? (Color)c : Color.white;
            set => properties[Shader.PropertyToID("_Color")] = value;
        }

        public Texture mainTexture
        {
            get => properties.TryGetValue(Shader.PropertyToID("_MainTex"), out object t) ? (Texture)t : null;
            set => properties[Shader.PropertyToID("_MainTex")] = value;
        }

        public bool HasProperty(string name) => properties.ContainsKey(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;

        public void SetInt(string name, int value) => properties[Shader.PropertyToID(name)] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false);

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        // Uploads to the GPU in Unity; the pixels here are already where they are read from.
        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        // Only the texture is kept: nothing draws the sprite here.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from the PNG's IHDR chunk (right after the signature) and resizes the texture to it.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            // The pixel data itself isn't decoded: only the size is needed here.
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
