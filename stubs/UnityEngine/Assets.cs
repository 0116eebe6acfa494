// Stand-in for Unity's engine: assets (textures with real pixels and PNG/JPEG encoding, sprites,
// text assets), Resources.Load from the Resources folder beside the program, screen captures
// (blank: nothing is rendered) and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white, black;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height;
            pixels = new Color[width * height];
        }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public bool isReadable => true;
        public static Texture2D whiteTexture => white ??= Filled(Color.white, "UnityWhite");
        public static Texture2D blackTexture => black ??= Filled(Color.black, "UnityBlack");
        internal static Texture2D Filled(Color c, string name, int w = 4, int h = 4)
        {
            var t = new Texture2D(w, h) { name = name };
            Array.Fill(t.pixels, c);
            return t;
        }

        int Wrap(int v, int size) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(v, 0, size - 1) : ((v % size) + size) % size;
        public Color GetPixel(int x, int y) => pixels[Wrap(y, height) * width + Wrap(x, width)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - .5f, y = v * height - .5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.LerpUnclamped(Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx),
                Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        // Nothing is ever rendered, so what is read from a render target or the screen is clear.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
        internal override Object Clone() { var t = (Texture2D)base.Clone(); t.pixels = (Color[])pixels.Clone(); return t; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, .2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] data) => this.data = data;
        public string text => new StreamReader(new MemoryStream(data), true).ReadToEnd();
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".txt", ".json", ".csv", ".bytes", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly Dictionary<(string, Type), Object> loaded = new();
        static readonly Dictionary<string, Object> builtin = new(StringComparer.Ordinal);

        // Text assets and PNG textures load from files; anything else (meshes, materials, audio,
        // fonts, prefabs) is art this stand-in cannot read, so it gives null, as a missing asset.
        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out var hit) && hit) return (T)hit;
            var stem = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar));
            Object asset = null;
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)) && TextExtensions.Select(e => stem + e).FirstOrDefault(File.Exists) is { } text)
                asset = new TextAsset(File.ReadAllBytes(text));
            else if (typeof(T).IsAssignableFrom(typeof(Texture2D)) && File.Exists(stem + ".png"))
                asset = Png.Decode(File.ReadAllBytes(stem + ".png"));
            // A shader is the renderer's program, not art: the inert renderer has every one, as Shader.Find does.
            else if (typeof(T) == typeof(Shader)) asset = Shader.Find(Path.GetFileName(path));
            if (asset == null) return null;
            asset.name = Path.GetFileName(path);
            loaded[(path, typeof(T))] = asset;
            return (T)asset;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!builtin.TryGetValue(path, out var font)) builtin[path] = font = new Font(Path.GetFileNameWithoutExtension(path)) { fontSize = 16 };
            return (T)font;
        }
        public static void UnloadAsset(Object asset) { foreach (var key in loaded.Where(p => p.Value == asset).Select(p => p.Key).ToList()) loaded.Remove(key); }
        public static AsyncOperation UnloadUnusedAssets() => new() { isDone = true };
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Encode(tex);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Jpeg.Encode(tex, quality);
    }

    public static class ScreenCapture
    {
        // Nothing is rendered here, so a capture is an opaque black image of the screen's size.
        public static Texture2D CaptureScreenshotAsTexture() => Texture2D.Filled(Color.black, "Screenshot", Math.Max(1, Screen.width), Math.Max(1, Screen.height));
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
    }

    public static class JsonUtility
    {
        // Unity serialises public fields and [SerializeField] private ones, never properties.
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                    .Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings settings = new() { ContractResolver = new FieldsOnly(), ObjectCreationHandling = ObjectCreationHandling.Replace };
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
    }

    // PNG files: 8-bit RGBA out; in, any non-interlaced colour type at 1 to 16 bits.
    static class Png
    {
        static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            var c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        static uint Crc(byte[] data, int start, int count)
        {
            uint c = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++) c = crcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFF;
        }
        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            BigEndian(s, (uint)data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            BigEndian(s, Crc(body, 0, body.Length));
        }
        internal static byte[] Encode(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { var c = px[y * w + x]; z.Write(new[] { c.r, c.g, c.b, c.a }); }
                }
            var header = new MemoryStream();
            BigEndian(header, (uint)w); BigEndian(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        static int Int(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        internal static Texture2D Decode(byte[] file)
        {
            if (file.Length < 33 || file[1] != 'P' || file[2] != 'N' || file[3] != 'G') return null;
            int w = Int(file, 16), h = Int(file, 20), depth = file[24], type = file[25], interlace = file[28];
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= file.Length;)
            {
                int length = Int(file, at); var name = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
                var data = file.AsSpan(at + 8, length);
                if (name == "PLTE") palette = data.ToArray();
                else if (name == "tRNS") alpha = data.ToArray();
                else if (name == "IDAT") idat.Write(data);
                at += 12 + length;
            }
            // An interlaced file keeps its size but not its pixels.
            if (interlace != 0) return tex;
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
            int bits = channels * depth, stride = (w * bits + 7) / 8, bpp = Math.Max(1, bits / 8);
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var src = raw.ToArray();
            var prev = new byte[stride]; var row = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int filter = src[y * (stride + 1)];
                Array.Copy(src, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    row[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    int Sample(int ch)
                    {
                        if (depth == 16) return row[(x * channels + ch) * 2];
                        if (depth == 8) return row[x * channels + ch];
                        int bit = x * depth, v = row[bit / 8] >> (8 - depth - bit % 8) & ((1 << depth) - 1);
                        return type == 3 ? v : v * 255 / ((1 << depth) - 1);
                    }
                    Color32 c = type switch
                    {
                        0 => new((byte)Sample(0), (byte)Sample(0), (byte)Sample(0), 255),
                        2 => new((byte)Sample(0), (byte)Sample(1), (byte)Sample(2), 255),
                        3 => new(palette[Sample(0) * 3], palette[Sample(0) * 3 + 1], palette[Sample(0) * 3 + 2], alpha != null && Sample(0) < alpha.Length ? alpha[Sample(0)] : (byte)255),
                        4 => new((byte)Sample(0), (byte)Sample(0), (byte)Sample(0), (byte)Sample(1)),
                        _ => new((byte)Sample(0), (byte)Sample(1), (byte)Sample(2), (byte)Sample(3)),
                    };
                    px[(h - 1 - y) * w + x] = c;
                }
                (prev, row) = (row, prev);
            }
            tex.SetPixels32(px);
            return tex;
        }
    }

    // Baseline JPEG (4:4:4, the standard Annex K tables), for the video recorder's frames.
    static class Jpeg
    {
        static readonly byte[] ZigZag = { 0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        static readonly byte[] LumaQ = { 16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
        static readonly byte[] ChromaQ = { 17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };
        static readonly byte[] DcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] DcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] DcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] AcLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] AcLumaValues = Convert.FromHexString(
            "01020300041105122131410613516107227114328191A1082342B1C11552D1F02433627282090A161718191A25262728292A3435363738393A434445464748494A535455565758595A63646566676869" +
            "6A737475767778797A838485868788898A92939495969798999AA2A3A4A5A6A7A8A9AAB2B3B4B5B6B7B8B9BAC2C3C4C5C6C7C8C9CAD2D3D4D5D6D7D8D9DAE1E2E3E4E5E6E7E8E9EAF1F2F3F4F5F6F7F8F9FA");
        static readonly byte[] AcChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] AcChromaValues = Convert.FromHexString(
            "000102031104052131061241510761711322328108144291A1B1C109233352F0156272D10A162434E125F11718191A262728292A35363738393A434445464748494A535455565758595A636465666768" +
            "696A737475767778797A82838485868788898A92939495969798999AA2A3A4A5A6A7A8A9AAB2B3B4B5B6B7B8B9BAC2C3C4C5C6C7C8C9CAD2D3D4D5D6D7D8D9DAE2E3E4E5E6E7E8E9EAF2F3F4F5F6F7F8F9FA");

        sealed class Bits
        {
            readonly Stream s; int buffer, count;
            public Bits(Stream s) => this.s = s;
            public void Put(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    buffer = buffer << 1 | (code >> i & 1);
                    if (++count == 8) { s.WriteByte((byte)buffer); if (buffer == 0xFF) s.WriteByte(0); buffer = count = 0; }
                }
            }
            public void Flush() { while (count != 0) Put(1, 1); }
        }
        // Canonical Huffman codes from the counts per length: (code, length) by symbol.
        static (int code, int length)[] Codes(byte[] bits, byte[] values)
        {
            var table = new (int, int)[256]; int code = 0, k = 0;
            for (int len = 1; len <= 16; len++, code <<= 1)
                for (int i = 0; i < bits[len - 1]; i++) table[values[k++]] = (code++, len);
            return table;
        }
        static int Category(int v) { v = Math.Abs(v); int n = 0; while (v > 0) { n++; v >>= 1; } return n; }
        static void Value(Bits o, int v, int n) { if (n > 0) o.Put(v < 0 ? v + (1 << n) - 1 : v, n); }
        static void Marker(Stream s, int marker, byte[] body) { s.WriteByte(0xFF); s.WriteByte((byte)marker); s.WriteByte((byte)((body.Length + 2) >> 8)); s.WriteByte((byte)(body.Length + 2)); s.Write(body); }

        internal static byte[] Encode(Texture2D tex, int quality)
        {
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2, w = tex.width, h = tex.height;
            byte[] Q(byte[] basis) => basis.Select(q => (byte)Mathf.Clamp((q * scale + 50) / 100, 1, 255)).ToArray();
            byte[] lq = Q(LumaQ), cq = Q(ChromaQ);
            var o = new MemoryStream();
            o.WriteByte(0xFF); o.WriteByte(0xD8);
            Marker(o, 0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            Marker(o, 0xDB, new byte[] { 0 }.Concat(ZigZag.Select(i => lq[i])).Concat(new byte[] { 1 }).Concat(ZigZag.Select(i => cq[i])).ToArray());
            Marker(o, 0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            Marker(o, 0xC4, new byte[] { 0x00 }.Concat(DcLumaBits).Concat(DcValues).Concat(new byte[] { 0x10 }).Concat(AcLumaBits).Concat(AcLumaValues)
                .Concat(new byte[] { 0x01 }).Concat(DcChromaBits).Concat(DcValues).Concat(new byte[] { 0x11 }).Concat(AcChromaBits).Concat(AcChromaValues).ToArray());
            Marker(o, 0xDA, new byte[] { 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });
            var dc = new[] { Codes(DcLumaBits, DcValues), Codes(DcChromaBits, DcValues) };
            var ac = new[] { Codes(AcLumaBits, AcLumaValues), Codes(AcChromaBits, AcChromaValues) };
            var px = tex.GetPixels32();
            var bits = new Bits(o);
            var last = new int[3];
            var block = new float[3][] { new float[64], new float[64], new float[64] };
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        int x = Math.Min(bx + i % 8, w - 1), y = h - 1 - Math.Min(by + i / 8, h - 1);
                        var c = px[y * w + x];
                        block[0][i] = .299f * c.r + .587f * c.g + .114f * c.b - 128;
                        block[1][i] = -.168736f * c.r - .331264f * c.g + .5f * c.b;
                        block[2][i] = .5f * c.r - .418688f * c.g - .081312f * c.b;
                    }
                    for (int ch = 0; ch < 3; ch++)
                    {
                        var coef = Dct(block[ch]); var q = ch == 0 ? lq : cq; var t = ch == 0 ? 0 : 1;
                        var z = new int[64];
                        for (int k = 0; k < 64; k++) z[k] = (int)MathF.Round(coef[ZigZag[k]] / q[ZigZag[k]]);
                        int diff = z[0] - last[ch]; last[ch] = z[0];
                        int n = Category(diff);
                        bits.Put(dc[t][n].code, dc[t][n].length); Value(bits, diff, n);
                        int run = 0;
                        for (int k = 1; k < 64; k++)
                        {
                            if (z[k] == 0) { run++; continue; }
                            while (run > 15) { bits.Put(ac[t][0xF0].code, ac[t][0xF0].length); run -= 16; }
                            n = Category(z[k]);
                            var sym = run << 4 | n;
                            bits.Put(ac[t][sym].code, ac[t][sym].length); Value(bits, z[k], n);
                            run = 0;
                        }
                        if (run > 0) bits.Put(ac[t][0].code, ac[t][0].length);
                    }
                }
            bits.Flush();
            o.WriteByte(0xFF); o.WriteByte(0xD9);
            return o.ToArray();
        }
        static readonly float[] cos = Enumerable.Range(0, 64).Select(i => MathF.Cos((2 * (i / 8) + 1) * (i % 8) * MathF.PI / 16)).ToArray();
        static float[] Dct(float[] p)
        {
            var tmp = new float[64]; var res = new float[64];
            for (int y = 0; y < 8; y++)
                for (int u = 0; u < 8; u++)
                {
                    float s = 0; for (int x = 0; x < 8; x++) s += p[y * 8 + x] * cos[x * 8 + u];
                    tmp[y * 8 + u] = s * (u == 0 ? MathF.Sqrt(.125f) : .5f);
                }
            for (int u = 0; u < 8; u++)
                for (int v = 0; v < 8; v++)
                {
                    float s = 0; for (int y = 0; y < 8; y++) s += tmp[y * 8 + u] * cos[y * 8 + v];
                    res[v * 8 + u] = s * (v == 0 ? MathF.Sqrt(.125f) : .5f);
                }
            return res;
        }
    }
}
