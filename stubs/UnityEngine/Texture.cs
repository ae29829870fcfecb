// Stand-in for textures, sprites and materials: Texture2D keeps its pixels; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R8 = 63, RGBAFloat = 20, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _px;
        public bool isReadable { get; private set; } = true;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            _px = new Color[width * height];
        }

        /// <summary>
        /// A new 4×4 texture is built on each read, unlike Unity, which returns one shared built-in
        /// texture; the same holds for blackTexture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); var p = new Color[16]; for (int i = 0; i < 16; i++) p[i] = Color.white; t.SetPixels(p); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); var p = new Color[16]; for (int i = 0; i < 16; i++) p[i] = Color.black; t.SetPixels(p); return t; } }

        private void Check() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable"); }
        /// <summary>
        /// Out-of-range coordinates are always clamped, unlike Unity, which repeats them when
        /// wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) { Check(); x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); return _px[y * width + x]; }
        /// <summary>
        /// Point sampling with no interpolation: u=0.6 on a 4-wide texture reads pixel 2 exactly,
        /// where Unity would blend neighbouring pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public Color[] GetPixels() { Check(); return (Color[])_px.Clone(); }
        public Color32[] GetPixels32() { Check(); var r = new Color32[_px.Length]; for (int i = 0; i < r.Length; i++) r[i] = _px[i]; return r; }
        public void SetPixel(int x, int y, Color c) { Check(); if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        public void SetPixels(Color[] colors) { Check(); if (colors.Length != _px.Length) throw new ArgumentException("SetPixels: wrong array size"); Array.Copy(colors, _px, colors.Length); }
        public void SetPixels(int x, int y, int w, int h, Color[] colors) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]); }
        public void SetPixels32(Color32[] colors) { Check(); for (int i = 0; i < colors.Length && i < _px.Length; i++) _px[i] = colors[i]; }
        // Copies a block of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.Pixels.GetPixel((int)source.x + x, (int)source.y + y));
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int w, int h) { width = w; height = h; _px = new Color[w * h]; return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }
}

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    /// <summary>A render target that keeps its pixels; Graphics.Blit copies a texture into it.</summary>
    public class RenderTexture : Texture
    {
        internal Texture2D Pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureFormat format { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format; Pixels = new Texture2D(width, height);
        }
        /// <summary>
        /// A new texture is made on every call and ReleaseTemporary does nothing, unlike Unity,
        /// which reuses pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Only a Texture2D source is copied; any other source, such as a RenderTexture, leaves
            // dest unchanged, unlike Unity.
            if (!(source is Texture2D src)) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels.SetPixel(x, y, src.GetPixelBilinear((float)x / dest.width, (float)y / dest.height));
        }
    }
}
