// Stand-in for the engine's rendering types (UnityEngine.CoreModule, ImageConversionModule,
// AnimationModule, ParticleSystemModule): textures keep real pixels (a PNG decodes to its size and
// colours, Blit and ReadPixels copy them); renderers, materials, line renderers, particles and the
// animator hold their settings and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        protected void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture.");
            pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// GetPixel indexes the array directly, so coordinates outside the texture throw here.
        /// Unity clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Apply does nothing in this stub, since pixels live only in this array. In Unity it
        /// uploads the changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies from the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture this stub throws; Unity reads from the screen instead.
            if (!src) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.width && sy < src.height && dx < width && dy < height)
                        pixels[dy * width + dx] = src.pixels[sy * src.width + sx];
                }
        }

        /// <summary>Decodes a PNG (8-bit grey, RGB, grey-alpha or RGBA, not interlaced) into this texture.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only 8-bit, non-interlaced PNG decodes here, and any other data returns false.
            // Unity's LoadImage also reads JPG and other bit depths.
            try
            {
                DecodePng(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void DecodePng(byte[] data)
        {
            if (data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') throw new InvalidDataException("not a PNG");
            int pos = 8, w = 0, h = 0, colorType = 0, depth = 0, interlace = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (type == "IHDR")
                {
                    w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                    h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                    depth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            if (depth != 8 || interlace != 0) throw new InvalidDataException("unsupported PNG");
            int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : throw new InvalidDataException("unsupported PNG colour type");
            byte[] raw;
            idat.Position = 2; // zlib header
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                inflate.CopyTo(output);
                raw = output.ToArray();
            }
            int stride = w * channels;
            var rows = new byte[h][];
            byte[] prev = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                var row = new byte[stride];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                    row[i] = (byte)(row[i] + add);
                }
                rows[y] = row;
                prev = row;
            }
            Resize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    byte[] r = rows[h - 1 - y]; // texture rows start at the bottom
                    int i = x * channels;
                    float R, G, B, A = 1f;
                    if (channels <= 2) { R = G = B = r[i] / 255f; if (channels == 2) A = r[i + 1] / 255f; }
                    else { R = r[i] / 255f; G = r[i + 1] / 255f; B = r[i + 2] / 255f; if (channels == 4) A = r[i + 3] / 255f; }
                    pixels[y * w + x] = new Color(R, G, B, A);
                }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        /// <summary>For the stand-in game's art: a texture of one colour.</summary>
        public static Texture2D Filled(int w, int h, Color color)
        {
            var t = new Texture2D(w, h);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = color;
            return t;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { Resize(width, height); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the destination, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each destination pixel takes the nearest source pixel by integer scaling and ignores
            // filterMode. Unity's Blit draws through a shader and filters.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// extrude and meshType are ignored in this stub, and no mesh is built.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
        }
        /// <summary>For the stand-in game's art: a material with these colour properties.</summary>
        public Material(params string[] colorProperties) { foreach (string p in colorProperties) colors[p] = Color.white; }
        /// <summary>
        /// HasProperty knows only colour names given at construction, copied or set, and SetColor
        /// adds unknown names. In Unity both go by the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public void SetColor(string name, Color value) { colors[name] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }

    public class ParticleSystem : Component
    {
        public bool looping = true, isPlaying = true;
        public MainModule main => new MainModule(this);
        public void Stop() { isPlaying = false; }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.looping; set => system.looping = value; }
        }
    }

    public class Animator : Behaviour
    {
        /// <summary>The stand-in model's layers and the state names each one holds.</summary>
        public List<string> layers = new List<string>();
        public List<string> states = new List<string>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public int playedStateHash;
        public float playedTime;
        public int playedLayer = -1;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }
        public int GetLayerIndex(string layerName) => layers.IndexOf(layerName);
        /// <summary>
        /// HasState ignores which layer a state belongs to: any name in states matches for any
        /// valid layer index. Unity looks only in that layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateHash) =>
            layerIndex >= 0 && layerIndex < layers.Count && states.Exists(s => StringToHash(s) == stateHash);
        public void Play(int stateHash, int layer, float normalizedTime) { playedStateHash = stateHash; playedLayer = layer; playedTime = normalizedTime; }
        /// <summary>
        /// Update advances nothing in this stub, and Play only records its arguments.
        /// </summary>
        public void Update(float deltaTime) { }
        public void SetFloat(string name, float value) { floats[name] = value; }
        public void SetFloat(int id, float value) { floats[id.ToString()] = value; }
    }
}
