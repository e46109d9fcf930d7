// Stand-in for Unity's UnityEngine.ImageConversionModule (PNG load and save), written from the plug-in's calls; not Unity's code.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
    // PNG only: 1-16 bit grey, RGB, palette, grey+alpha and RGBA, plain or Adam7-interlaced. JPEG is not decoded (false).
    public static partial class ImageConversion {
        private static readonly uint[] crcTable = BuildCrc();

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            Color[] pixels; int width, height;
            // JPEG data fails the PNG signature check in DecodePng, so this stub returns false for
            // it and leaves the texture untouched, whereas Unity's LoadImage also decodes JPEG.
            try { if (!DecodePng(data, out width, out height, out pixels)) return false; }
            catch (Exception e) when (e is InvalidDataException or IOException or IndexOutOfRangeException or ArgumentException or OverflowException) { return false; }
            tex.Replace(width, height, pixels, TextureFormat.ARGB32, markNonReadable);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex) {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            var px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (1 + w * 4)];
            for (int y = 0; y < h; y++) {
                int row = y * (1 + w * 4), src = (h - 1 - y) * w;
                for (int x = 0; x < w; x++) {
                    var c = px[src + x]; int o = row + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            }
            using var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var head = new byte[13];
            // The header always gives 8-bit RGBA (bit depth 8, colour type 6), so every texture is
            // saved with an alpha channel, whereas Unity writes no alpha channel for RGB24
            // textures.
            Big(head, 0, (uint)w); Big(head, 4, (uint)h); head[8] = 8; head[9] = 6;
            Chunk(png, "IHDR", head); Chunk(png, "IDAT", packed.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static bool DecodePng(byte[] d, out int width, out int height, out Color[] pixels) {
            width = height = 0; pixels = null;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            int depth = 0, kind = -1, interlace = 0; byte[] palette = null, trns = null;
            var idat = new MemoryStream(); bool ended = false, header = false;
            int p = 8;
            while (p + 12 <= d.Length) {
                int len = (int)ReadBig(d, p); string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                if (len < 0 || p + 12 + len > d.Length) return false;
                if (Crc(d, p + 4, len + 4) != ReadBig(d, p + 8 + len)) return false;
                int body = p + 8;
                switch (type) {
                    case "IHDR":
                        if (len != 13) return false;
                        width = (int)ReadBig(d, body); height = (int)ReadBig(d, body + 4);
                        depth = d[body + 8]; kind = d[body + 9]; interlace = d[body + 12];
                        if (d[body + 10] != 0 || d[body + 11] != 0 || interlace > 1) return false;
                        header = true; break;
                    case "PLTE": palette = new byte[len]; Array.Copy(d, body, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(d, body, trns, 0, len); break;
                    case "IDAT": idat.Write(d, body, len); break;
                    case "IEND": ended = true; break;
                }
                p += 12 + len;
                if (ended) break;
            }
            if (!header || !ended || width <= 0 || height <= 0 || width > 16384 || height > 16384) return false;
            int channels = kind switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            bool depthOk = kind switch { 0 => depth is 1 or 2 or 4 or 8 or 16, 3 => depth is 1 or 2 or 4 or 8, _ => depth is 8 or 16 };
            if (!depthOk || (kind == 3 && palette == null)) return false;
            byte[] raw;
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }

            var result = new Color[width * height];
            int bitsPerPixel = channels * depth, bpp = Math.Max(1, bitsPerPixel / 8);
            int at = 0;
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (var pass in passes) {
                int pw = (width - pass[0] + pass[2] - 1) / pass[2], ph = (height - pass[1] + pass[3] - 1) / pass[3];
                if (pw <= 0 || ph <= 0) continue;
                int stride = (pw * bitsPerPixel + 7) / 8;
                var prev = new byte[stride]; var line = new byte[stride];
                for (int y = 0; y < ph; y++) {
                    if (at + 1 + stride > raw.Length) return false;
                    int filter = raw[at]; Array.Copy(raw, at + 1, line, 0, stride); at += 1 + stride;
                    if (!Unfilter(filter, line, prev, bpp)) return false;
                    for (int x = 0; x < pw; x++) {
                        int px = pass[0] + x * pass[2], py = pass[1] + y * pass[3];
                        result[(height - 1 - py) * width + px] = Pixel(line, x, kind, depth, channels, palette, trns);
                    }
                    (prev, line) = (line, prev);
                }
            }
            pixels = result;
            return true;
        }

        private static bool Unfilter(int filter, byte[] line, byte[] prev, int bpp) {
            for (int i = 0; i < line.Length; i++) {
                int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (filter) {
                    case 0: add = 0; break;
                    case 1: add = a; break;
                    case 2: add = b; break;
                    case 3: add = (a + b) >> 1; break;
                    case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); add = pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                    default: return false;
                }
                line[i] = (byte)(line[i] + add);
            }
            return true;
        }

        private static int Sample(byte[] line, int index, int depth) {
            if (depth == 8) return line[index];
            if (depth == 16) return (line[index * 2] << 8) | line[index * 2 + 1];
            int bit = index * depth, shift = 8 - depth - (bit & 7);
            return (line[bit >> 3] >> shift) & ((1 << depth) - 1);
        }

        private static Color Pixel(byte[] line, int x, int kind, int depth, int channels, byte[] palette, byte[] trns) {
            float max = (1 << depth) - 1;
            int s(int c) => Sample(line, x * channels + c, depth);
            switch (kind) {
                case 0: {
                    int g = s(0); float a = trns != null && trns.Length >= 2 && g == ((trns[0] << 8) | trns[1]) ? 0f : 1f;
                    return new Color(g / max, g / max, g / max, a);
                }
                case 2: {
                    int r = s(0), g = s(1), b = s(2);
                    bool clear = trns != null && trns.Length >= 6 && r == ((trns[0] << 8) | trns[1]) && g == ((trns[2] << 8) | trns[3]) && b == ((trns[4] << 8) | trns[5]);
                    return new Color(r / max, g / max, b / max, clear ? 0f : 1f);
                }
                case 3: {
                    int i = s(0);
                    if (i * 3 + 2 >= palette.Length) throw new InvalidDataException("Palette index out of range.");
                    float a = trns != null && i < trns.Length ? trns[i] / 255f : 1f;
                    return new Color(palette[i * 3] / 255f, palette[i * 3 + 1] / 255f, palette[i * 3 + 2] / 255f, a);
                }
                case 4: return new Color(s(0) / max, s(0) / max, s(0) / max, s(1) / max);
                default: return new Color(s(0) / max, s(1) / max, s(2) / max, s(3) / max);
            }
        }

        private static uint ReadBig(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);
        private static void Big(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
        private static void Chunk(Stream s, string type, byte[] body) {
            var buf = new byte[12 + body.Length];
            Big(buf, 0, (uint)body.Length);
            for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
            Array.Copy(body, 0, buf, 8, body.Length);
            Big(buf, 8 + body.Length, Crc(buf, 4, 4 + body.Length));
            s.Write(buf, 0, buf.Length);
        }
        private static uint[] BuildCrc() {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        private static uint Crc(byte[] d, int o, int len) {
            uint c = 0xFFFFFFFFu;
            for (int i = 0; i < len; i++) c = crcTable[(c ^ d[o + i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
