// Stand-in for Unity (UnityEngine): Texture, Texture2D (real pixel storage), RenderTexture (keeps the colour it was cleared to).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public class Texture : Object
    {
        internal int w, h;
        internal Texture() { name = ""; }
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int mipmapCount { get; internal set; } = 1;
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set { } }
        public virtual bool isReadable => true;
        public void IncrementUpdateCount() => updateCount++;
        public uint updateCount { get; private set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true;
        public TextureFormat format { get; private set; }

        // A blank asset: 4 x 4 white.
        internal Texture2D() : this(4, 4) { Fill(Color.white); }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be greater than 0");
            w = width; h = height; format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
        }
        /// <summary>
        /// Passing mipCount as a bool means any count above 1 gets the full chain. For example,
        /// mipCount 3 on a 256 x 256 texture gives 9 levels here, while Unity's overload keeps
        /// exactly the count it is given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }

        public override bool isReadable => readable;
        Color[] Pixels => pixels ??= new Color[w * h];
        void Fill(Color c) { var p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }

        int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Repeat) { i %= size; return i < 0 ? i + size : i; }
            return Math.Clamp(i, 0, size - 1);
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Pixels[y * w + x] = color; }
        /// <summary>
        /// The mip level is ignored, so every level reads and writes the one full-size array. The
        /// same holds for each overload here that takes a mip level. Unity addresses the requested
        /// level of the chain.
        /// </summary>
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        /// <summary>
        /// No readability check is made, so reads still work after Apply has made the texture no
        /// longer readable. Unity throws in that case.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)];
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: array is too small");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() { var p = Pixels; var r = new Color32[p.Length]; for (int i = 0; i < p.Length; i++) r[i] = p[i]; return r; }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("Texture2D.SetPixels32: array is too small");
            var p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// Apply only bumps updateCount here and ignores updateMipmaps; Unity uploads the pixel
        /// data to the GPU and can rebuild the mips.
        /// </summary>
        public void Apply() { IncrementUpdateCount(); }
        public void Apply(bool updateMipmaps) { IncrementUpdateCount(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { IncrementUpdateCount(); if (makeNoLongerReadable) readable = false; }
        public bool Reinitialize(int width, int height) { w = width; h = height; pixels = null; return true; }
        /// <summary>
        /// hasMipMap is ignored and mipmapCount keeps its old value, unlike Unity, which sizes the
        /// mip chain from this argument.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }

        // Reads from RenderTexture.active: the colour it was last cleared or blitted to (clear when none).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            Color c = rt ? rt.contents : Color.clear;
            int sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++) for (int i = 0; i < sw; i++) SetPixel(destX + i, destY + j, c);
        }

        static Texture2D white, black, gray, red, normal;
        static Texture2D Solid(ref Texture2D slot, string n, Color c)
        {
            if (!slot) { slot = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n }; slot.Fill(c); }
            return slot;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Solid(ref black, "UnityBlack", new Color(0, 0, 0, 0));
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public TextureDimension dimension { get; set; }
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; volumeDepth = 1; dimension = TextureDimension.Tex2D; sRGB = true; autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;
        internal Color contents = Color.clear;

        internal RenderTexture() : this(256, 256, 0) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format; sRGB = readWrite != RenderTextureReadWrite.Linear;
            antiAliasing = 1; autoGenerateMips = true;
        }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat)
        {
            antiAliasing = Math.Max(1, desc.msaaSamples); useMipMap = desc.useMipMap; enableRandomWrite = desc.enableRandomWrite;
        }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.w, textureToCopy.h, textureToCopy.depth, textureToCopy.format) { }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }
        public int antiAliasing { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public int volumeDepth { get; set; } = 1;
        /// <summary>
        /// Create only sets a flag here, while Unity allocates the GPU resource.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() { created = false; contents = Color.clear; }

        internal static void Fill(RenderTexture target, Color color) { if (target) target.contents = color; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var p = pool[i];
                if (!p) { pool.RemoveAt(i--); continue; }
                // A pooled texture is matched on size, depth and format only, so it can come back
                // with different sRGB or antiAliasing. Its contents are reset to clear. The pool
                // is never trimmed, whereas Unity matches the whole description and frees unused
                // temporaries after a few frames.
                if (p.w == width && p.h == height && p.depth == depthBuffer && p.format == format) { pool.RemoveAt(i); p.contents = Color.clear; return p; }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer", antiAliasing = Math.Max(1, antiAliasing) };
            rt.Create();
            return rt;
        }
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => GetTemporary(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat, RenderTextureReadWrite.Default, desc.msaaSamples);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !pool.Contains(temp)) pool.Add(temp); }
    }
}
