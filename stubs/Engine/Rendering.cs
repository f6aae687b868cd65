// Stand-in for the game engine: textures with real pixels, image files, render textures, cameras with
// real view maths, and materials, shaders and lights that only hold what is set. Nothing is rendered:
// Camera.Render clears its target to the background colour and Graphics.DrawMesh draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        bool readable = true;
        public TextureFormat format { get; private set; }
        /// <summary>False once Apply or LoadImage was told to free the CPU copy; reading pixels then throws.</summary>
        public bool isReadable => readable;
        Color32[] Px
        {
            get
            {
                if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
                return pixels;
            }
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            this.format = format;
            pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(205, 205, 205, 205);
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        Color32 Stored(Color32 c) => format == TextureFormat.RGB24 ? new Color32(c.r, c.g, c.b, 255) : c;

        public Color32[] GetPixels32() => (Color32[])Px.Clone();
        /// <summary>
        /// The mip argument is ignored and the full-size pixels come back, unlike Unity, which
        /// returns the pixels of the requested mip level.
        /// </summary>
        public Color32[] GetPixels32(int mip) => GetPixels32();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != Px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }
        public void SetPixels32(int x, int y, int bw, int bh, Color32[] colors)
        {
            _ = Px;
            if (colors == null || colors.Length < bw * bh) throw new ArgumentException("Array size must be at least width*height");
            if (x < 0 || y < 0 || x + bw > w || y + bh > h) throw new ArgumentException("Texture rectangle is out of bounds");
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) pixels[(y + j) * w + x + i] = Stored(colors[j * bw + i]);
        }
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors) => SetPixels32(x, y, bw, bh, colors.Select(c => (Color32)c).ToArray());
        int At(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        /// <summary>Outside the texture the coordinates clamp or repeat by the wrap mode, as in the engine.</summary>
        public void SetPixel(int x, int y, Color c) => Px[At(x, y)] = Stored(c);
        /// <summary>
        /// Apply and Apply(bool) do nothing in this stub, while Unity copies the changed pixels to
        /// the GPU. Only the three-argument form has an effect here, and only when it is told to
        /// drop the readable copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
        public bool Resize(int width, int height)
        {
            _ = Px;
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            // After a resize, every pixel here is transparent black. In Unity the contents of a
            // resized texture are undefined.
            pixels = new Color32[w * h];
            return true;
        }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            _ = Px;
            var rt = RenderTexture.active;
            // With no active render texture, this stub throws. Unity instead reads from the screen
            // or current render target.
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active render texture in the stand-in.");
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.width || y >= rt.height || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    pixels[dy * w + dx] = Stored(rt.pixels[y * rt.width + x]);
                }
        }

        internal override Object CloneObject()
        {
            var t = (Texture2D)base.CloneObject();
            t.pixels = (Color32[])pixels.Clone();
            return t;
        }

        internal void Replace(int width, int height, Color32[] px, bool keepReadable) { w = width; h = height; pixels = px; readable = keepReadable; }
        internal Color32[] Readable => Px;
    }

    public class RenderTexture : Texture
    {
        internal Color32[] pixels;
        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public bool created { get; private set; }
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            this.depth = depth;
            this.format = format;
            pixels = new Color32[w * h];
        }

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Create only sets the flag and allocates nothing, while Unity creates the GPU resource at
        /// this point. The pixel array already exists from the constructor.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            // A pooled texture is reused when only its width and height match. Depth, format and
            // antiAliasing are ignored for reuse and are never reapplied. Unity also matches those
            // settings when it picks a temporary texture.
            var rt = pool.FirstOrDefault(r => r.width == width && r.height == height);
            if (rt != null) { pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depth, format) { antiAliasing = antiAliasing };
        }
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null && !pool.Contains(rt)) pool.Add(rt); }
        internal void Clear(Color c) { Color32 k = c; for (int i = 0; i < pixels.Length; i++) pixels[i] = k; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG into the texture, which takes the picture's size; like the engine, other
        /// formats are refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 3) return false;
            if (!(data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N') && !(data[0] == 0xFF && data[1] == 0xD8)) return false;
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                int w = img.Width, h = img.Height;
                var px = new Color32[w * h];
                // Files run top row first; textures run bottom row first.
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int s = ((h - 1 - y) * w + x) * 4;
                        px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                    }
                // Unity changes the texture format on load, giving ARGB32 for PNG and RGB24 for
                // JPG. This stub keeps the texture's old format, so an RGB24 texture still forces
                // alpha to 255 on later writes, and EncodeToPNG still follows the old format.
                tex.Replace(w, h, px, !markNonReadable);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        static byte[] TopDown(Color32[] px, int w, int h, int channels)
        {
            var b = new byte[w * h * channels];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x];
                    int d = (y * w + x) * channels;
                    b[d] = c.r; b[d + 1] = c.g; b[d + 2] = c.b;
                    if (channels == 4) b[d + 3] = c.a;
                }
            return b;
        }

        static byte[] Png(byte[] data, int w, int h, int channels)
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h,
                    channels == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
                return ms.ToArray();
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int channels = tex.format == TextureFormat.RGB24 ? 3 : 4;
            return Png(TopDown(tex.Readable, tex.width, tex.height, channels), tex.width, tex.height, channels);
        }

        /// <summary>Encodes raw pixels (bottom row first, like textures) as PNG.</summary>
        public static byte[] EncodeArrayToPNG(Array array, UnityEngine.Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            // The format and rowBytes arguments are ignored. A byte array is always read as four
            // bytes per pixel in r, g, b, a order with no row padding, while Unity encodes
            // according to the given graphics format.
            int w = (int)width, h = (int)height;
            Color32[] px;
            if (array is Color32[] c32) px = c32;
            else if (array is byte[] bytes)
            {
                px = new Color32[w * h];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
            }
            else throw new ArgumentException("Unsupported pixel array " + array?.GetType());
            if (px.Length < w * h) throw new ArgumentException("Array too small for the picture");
            return Png(TopDown(px, w, h, 4), w, h, 4);
        }
    }

    public sealed class Shader : Object
    {
        internal Shader(string name) { this.name = name; }
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, and repeated calls return the same instance.
            // Unity returns null for a name it cannot find.
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader(name);
            return s;
        }
        /// <summary>
        /// Support is always reported and the queue is fixed at 2000, whatever the name. In Unity
        /// both depend on the actual shader.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
            name = source.name;
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        internal override Object CloneObject() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public void Clear() => props.Clear();
        internal void CopyFrom(MaterialPropertyBlock o) { props.Clear(); foreach (var kv in o.props) props[kv.Key] = kv.Value; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public int cullingMask { get; set; } = -1;
        public float range { get; set; } = 10;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; set; } = 13;
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
        /// <summary>The family names of the fonts in the computer's font folders, each once, read from the files' name tables.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                "/Library/Fonts", "/System/Library/Fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts") };
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)).Distinct())
                foreach (var file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    string family = ext == ".ttf" || ext == ".otf" ? FamilyName(file) : null;
                    if (!string.IsNullOrEmpty(family)) names.Add(family);
                }
            return names.ToArray();
        }

        // Name id 1 of the font's name table, a Windows US English string first.
        static string FamilyName(string file)
        {
            try
            {
                byte[] d = File.ReadAllBytes(file);
                int U16(int o) => d[o] << 8 | d[o + 1];
                for (int t = 0, count = U16(4); t < count; t++)
                {
                    int r = 12 + t * 16;
                    if (System.Text.Encoding.ASCII.GetString(d, r, 4) != "name") continue;
                    int table = U16(r + 8) << 16 | U16(r + 10), strings = table + U16(table + 4);
                    string found = null;
                    for (int i = 0, n = U16(table + 2); i < n; i++)
                    {
                        int e = table + 6 + i * 12, platform = U16(e), language = U16(e + 4);
                        if (U16(e + 6) != 1) continue;
                        int length = U16(e + 8), at = strings + U16(e + 10);
                        string s = (platform == 1 ? System.Text.Encoding.ASCII.GetString(d, at, length) : System.Text.Encoding.BigEndianUnicode.GetString(d, at, length)).Trim();
                        if (s.Length > 0 && (found == null || platform == 3 && language == 0x0409)) found = s;
                    }
                    return found;
                }
            }
            catch (Exception) { }
            return null;
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool stereoEnabled => false;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture { get; set; }
        float? aspectSet;
        public float aspect { get => aspectSet ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => aspectSet = value; }
        public void ResetAspect() => aspectSet = null;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>
        /// The MainCamera tag is not checked here. The result is the first active and enabled
        /// camera in creation order, while Unity picks the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => cameras.FirstOrDefault(c => c && c.isActiveAndEnabled);
        public static Camera[] allCameras => cameras.Where(c => c && c.isActiveAndEnabled).ToArray();

        Camera() { cameras.Add(this); }
        internal override void OnDestroyed() => cameras.Remove(this);

        // The engine's view space looks down -z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var flip = Matrix4x4.Scale(new Vector3(1, 1, -1));
                return flip * m;
            }
        }
        Matrix4x4? projectionSet;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projectionSet.HasValue) return projectionSet.Value;
                if (orthographic)
                {
                    float hh = orthographicSize, hw = hh * aspect;
                    return Matrix4x4.Ortho(-hw, hw, -hh, hh, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => projectionSet = value;
        }
        Matrix4x4? cullingSet;
        public Matrix4x4 cullingMatrix { get => cullingSet ?? projectionMatrix * worldToCameraMatrix; set => cullingSet = value; }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector4 c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1);
            float w = Math.Abs(c.w) < 1e-12f ? 1e-12f : c.w;
            return new Vector3((c.x / w + 1) * 0.5f, (c.y / w + 1) * 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Ray ViewportPointToRay(Vector3 p)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            float nx = p.x * 2 - 1, ny = p.y * 2 - 1;
            Vector3 a = inv.MultiplyPoint(new Vector3(nx, ny, -1)), b = inv.MultiplyPoint(new Vector3(nx, ny, 1));
            return new Ray(a, b - a);
        }

        /// <summary>Nothing is rendered: the target is cleared to the background colour (when the camera clears
        /// colour at all), between the engine's pre-cull and post-render callbacks.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) targetTexture?.Clear(backgroundColor);
            onPostRender?.Invoke(this);
        }

        internal static void RunCameras()
        {
            foreach (var c in cameras.OrderBy(k => k.depth).ToArray())
                if (c && c.isActiveAndEnabled)
                {
                    try { c.Render(); }
                    catch (Exception e) { EngineLoop.OnException(e); }
                }
        }
    }

    public struct DrawnMesh { public Mesh Mesh; public Matrix4x4 Matrix; public Material Material; public Camera Camera; }

    public static class Graphics
    {
        /// <summary>What DrawMesh was asked to draw in the current (or, between frames, the last) frame; the camera is null
        /// for every camera.</summary>
        public static readonly List<DrawnMesh> Drawn = new List<DrawnMesh>();

        /// <summary>Draws nothing (the stand-in has no renderer) but notes the call in Drawn.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) =>
            Drawn.Add(new DrawnMesh { Mesh = mesh, Matrix = matrix, Material = material, Camera = camera });
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => DrawMesh(mesh, matrix, material, layer, null, 0, null, false, true);
    }

    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        /// <summary>Reads a placeholder bundle: each non-empty line names one shader. Null for a missing file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var b = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path))
            {
                string n = line.Trim();
                if (n.Length > 0 && !n.StartsWith("//") && !n.StartsWith("#")) b.assets.Add(Shader.Find(n));
            }
            return b;
        }
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
        public Object[] LoadAllAssets() => assets.ToArray();
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
