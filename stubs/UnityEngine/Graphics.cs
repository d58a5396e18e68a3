// Stand-in for the Unity engine's sprites, textures and particles: they keep what is set on them and
// nothing is drawn. Texture2D.LoadImage decodes for real with StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Texture2D : Object
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixel(int x, int y, Color color) =>
            pixels[y * width + x] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), (byte)(color.a * 255f));

        public void SetPixels32(Color32[] colors) { colors.CopyTo(pixels, 0); }

        /// <summary>The engine uploads the pixels to the graphics card here; there is none.</summary>
        public void Apply() { }

        /// <summary>Decodes PNG or JPEG data into the texture, resizing it; false when the data does not decode.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
            return true;
        }
    }

    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        /// <summary>Particles emitted so far; the stand-in does not age them.</summary>
        public int particleCount { get; private set; }

        public void Emit(int count) { particleCount += count; }

        public sealed class MainModule
        {
            public Color startColor { get; set; } = Color.white;
            public float startLifetime { get; set; } = 5f;
            public float startSpeed { get; set; } = 5f;
            public float startSize { get; set; } = 1f;
        }

        public sealed class EmissionModule
        {
            public float rateOverTime { get; set; } = 10f;
        }
    }
}
