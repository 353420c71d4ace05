// Stand-in for Unity's Texture, Texture2D, Sprite and Font: pixel arrays, nothing is rendered (Unity is not available here).
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        // Row 0 is the bottom row, as in Unity.
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// format and mipChain are ignored here; Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height)
        {
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "white" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        // Pixels outside the texture are ignored.
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Coordinates outside the texture are always clamped, whatever wrapMode says; Unity
        /// repeats them under Repeat.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs " + pixels.Length + " colours, got " + colors.Length);
            Array.Copy(colors, pixels, pixels.Length);
        }

        // There is no GPU copy to upload to.
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        // Left, bottom, right and top border in pixels (for sliced drawing).
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, Vector4 border = default)
        {
            // pivot is ignored and not kept, unlike Unity's Sprite.pivot.
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }
}
