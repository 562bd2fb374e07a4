// Stand-in for the Unity engine (UnityEngine.dll): Texture, Texture2D and RenderTexture keeping their pixels, Graphics.Blit, PNG encoding through System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R8 = 63, RGBAHalf = 17, RGBAFloat = 20, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGB111110Float = 22, DefaultHDR = 9 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        // Pixels bottom row first, as the engine stores them.
        internal Color[] px = new Color[0];
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;

        /// <summary>
        /// Always bilinear with edges clamped: filterMode and wrapMode are not read, whereas
        /// Unity's Blit honours them (Point picks the nearest texel, Repeat wraps).
        /// </summary>
        internal Color Sample(float u, float v)
        {
            if (w == 0 || h == 0) return Color.clear;
            float x = Mathf.Clamp(u * w - 0.5f, 0f, w - 1), y = Mathf.Clamp(v * h - 0.5f, 0f, h - 1);
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(px[y0 * w + x0], px[y0 * w + x1], fx), Color.Lerp(px[y1 * w + x0], px[y1 * w + x1], fx), fy);
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: there is one pixel level and no color space handling,
        /// unlike Unity, which allocates mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height; format = textureFormat; px = new Color[width * height];
        }

        // 8-bit formats keep 8 bits a channel; RGB24 has no alpha.
        Color Store(Color c)
        {
            if (format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat) return c;
            Color q = (Color32)c;
            if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565) q.a = 1f;
            return q;
        }

        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = Store(c); }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color32[] GetPixels32() { var a = new Color32[px.Length]; for (int i = 0; i < a.Length; i++) a[i] = px[i]; return a; }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + blockWidth + " > " + w + ")");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]); }
        /// <summary>
        /// Does nothing in this stub, since the pixel writes are already visible; in Unity, changes
        /// reach the GPU copy only after Apply.
        /// </summary>
        public void Apply() { }

        // Copies from RenderTexture.active (nothing is drawn to the screen, so without one the texture keeps its pixels).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int rx = sx + i, ry = sy + j, dx = destX + i, dy = destY + j;
                    if (rx < 0 || ry < 0 || rx >= rt.w || ry >= rt.h || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    px[dy * w + dx] = Store(rt.px[ry * rt.w + rx]);
                }
        }

        public byte[] EncodeToPNG()
        {
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var row = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[(h - 1 - y) * w + x];
                        row[x * 4] = c.b; row[x * 4 + 1] = c.g; row[x * 4 + 2] = c.r; row[x * 4 + 3] = c.a;
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                bmp.UnlockBits(data);
                using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); return ms.ToArray(); }
            }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        public static RenderTexture active;
        public int depth;
        public RenderTextureFormat format;
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format; px = new Color[width * height];
        }
        /// <summary>
        /// Create allocates nothing and Release frees nothing here, so the pixels stay; Unity's
        /// Release frees the texture's GPU memory.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        internal void Fill(Color c) { for (int i = 0; i < px.Length; i++) px[i] = c; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            lock (Pool)
            {
                int i = Pool.FindIndex(r => r.w == width && r.h == height && r.depth == depthBuffer && r.format == format);
                if (i >= 0) { var r = Pool[i]; Pool.RemoveAt(i); return r; }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null) lock (Pool) Pool.Add(rt); }
    }

    public static class Graphics
    {
        // Copies (and scales, bilinearly) the source's pixels into the destination.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing in this stub, while Unity draws to the screen when dest is
            // null.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.px[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
        }
    }
}
