/*
 * Supplies the sprites for the hoe-mode and building-piece buttons, each held in its own static
 * field. Every public getter calls LoadIcon on first use; LoadIcon reads a PNG from disk or from
 * an embedded resource, decodes it into a texture and wraps it in a sprite. A failed load leaves
 * the field null, so the next call tries again, and the caller's fallback is returned in the
 * meantime.
 */
using System;
using System.IO;
using UnityEngine;

namespace SmarterHoe.CustomPieces
{
    /// <summary>
    /// On-demand PNG icon loader for SmarterHoe hoe-mode and building-piece buttons.
    /// Icons are read from the Icons folder next to the plugin dll, or from resources
    /// embedded in the dll, and cached after the first successful load.
    /// </summary>
    public static class IconLoader
    {
        private static Sprite _restoreSprite;
        private static Sprite _rampSprite;
        private static Sprite _altitudeLockSprite;
        private static Sprite _softenSprite;
        private static Sprite _instantPlateauSprite;
        private static Sprite _clearDebrisSprite;
        private static Sprite _quenchLavaSprite;

        /// <summary>
        /// LoadIcon gets null as its fallback, so no caller's fallback is ever cached. Each
        /// caller's fallback is applied only at return, so different callers can pass different
        /// fallbacks.
        /// </summary>
        public static Sprite GetRestoreIcon(Sprite fallback = null)
        {
            if (_restoreSprite == null)
                _restoreSprite = LoadIcon("icon_restore_terrain", null);
            return _restoreSprite ?? fallback;
        }

        public static Sprite GetRampIcon(Sprite fallback = null)
        {
            if (_rampSprite == null)
                _rampSprite = LoadIcon("icon_smooth_ramp", null);
            return _rampSprite ?? fallback;
        }

        public static Sprite GetAltitudeLockIcon(Sprite fallback = null)
        {
            if (_altitudeLockSprite == null)
                _altitudeLockSprite = LoadIcon("icon_altitude_lock", null);
            return _altitudeLockSprite ?? fallback;
        }

        public static Sprite GetSoftenIcon(Sprite fallback = null)
        {
            if (_softenSprite == null)
                _softenSprite = LoadIcon("icon_soften_terrain", null);
            return _softenSprite ?? fallback;
        }

        public static Sprite GetInstantPlateauIcon(Sprite fallback = null)
        {
            if (_instantPlateauSprite == null)
                _instantPlateauSprite = LoadIcon("icon_instant_plateau", null);
            return _instantPlateauSprite ?? fallback;
        }

        public static Sprite GetClearDebrisIcon(Sprite fallback = null)
        {
            if (_clearDebrisSprite == null)
                _clearDebrisSprite = LoadIcon("icon_clear_debris", null);
            return _clearDebrisSprite ?? fallback;
        }

        public static Sprite GetQuenchLavaIcon(Sprite fallback = null)
        {
            if (_quenchLavaSprite == null)
                _quenchLavaSprite = LoadIcon("icon_quench_lava", null);
            return _quenchLavaSprite ?? fallback;
        }

        /// <summary>
        /// Files on disk take precedence over the embedded copy, so a PNG placed in the Icons
        /// folder replaces the built-in icon. It returns a sprite built from the whole decoded
        /// image with a centred pivot, or the fallback on any failure.
        /// </summary>
        private static Sprite LoadIcon(string iconName, Sprite fallback)
        {
            // Dedicated server uses Null graphics device. We don't need sprites on server.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return fallback;
            }

            try
            {
                byte[] pngBytes = null;

                // 1. Look for icon file directly on disk next to the plugin dll (e.g. BepInEx/plugins/SmarterHoe/Icons/icon_restore_terrain.png)
                string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
                // If the assembly location has no directory, pluginDir is empty and the path
                // becomes relative to the process working directory.
                string filePath = Path.Combine(pluginDir, "Icons", $"{iconName}.png");
                if (File.Exists(filePath))
                {
                    pngBytes = File.ReadAllBytes(filePath);
                }

                // 2. Fallback to embedded resource in the DLL
                if (pngBytes == null || pngBytes.Length == 0)
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    // The resource name must match the embedded name exactly, including the
                    // namespace prefix and the .png suffix, or the stream is null.
                    string resourceName = $"SmarterHoe.Icons.{iconName}.png";
                    using (var stream = asm.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            using var ms = new MemoryStream();
                            stream.CopyTo(ms);
                            pngBytes = ms.ToArray();
                        }
                    }
                }

                if (pngBytes != null && pngBytes.Length > 0)
                {
                    // 256x256 RGBA32, resized by LoadImage
                    var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                    // LoadImage resizes the texture to the PNG's own dimensions and returns false
                    // for data it cannot decode.
                    if (ImageConversion.LoadImage(tex, pngBytes))
                    {
                        tex.name = iconName;
                        // 100 pixels per unit
                        return Sprite.Create(tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f),
                            100.0f);
                    }
                    // The texture is destroyed when decoding fails, so it does not stay alive with
                    // no sprite using it.
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (System.Exception ex)
            {
                // Any read or decode exception is logged with the icon name, and the fallback is
                // returned below.
                Debug.LogWarning($"[SmarterHoe] Failed to load icon {iconName}: {ex.Message}");
            }
            return fallback;
        }
    }
}
