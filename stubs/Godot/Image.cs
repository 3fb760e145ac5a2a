// Stand-in for Godot's images and textures (GodotSharp Image, Texture2D, ImageTexture,
// ViewportTexture, Color). There is no renderer: a viewport's texture is an image of the viewport's
// size in the default clear colour. Images are kept as 8-bit RGBA; PNG files (8 bits a channel, not
// interlaced) are read and written for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Godot
{
    public struct Color : IEquatable<Color>
    {
        public float R, G, B, A;

        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public readonly bool Equals(Color o) => this == o;
        public override readonly bool Equals(object obj) => obj is Color c && this == c;
        public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
    }

    public abstract class Texture2D : Resource
    {
        /// <summary>A copy of the texture's pixels.</summary>
        public abstract Image GetImage();
    }

    public class ImageTexture : Texture2D
    {
        Image image;

        public static ImageTexture CreateFromImage(Image image) =>
            image == null ? null : new ImageTexture { image = image.Copy() };

        public override Image GetImage() => image?.Copy();
    }

    public class ViewportTexture : Texture2D
    {
        readonly Viewport viewport;

        internal ViewportTexture(Viewport viewport) { this.viewport = viewport; }

        public int GetWidth() => viewport.PixelSize.X;
        public int GetHeight() => viewport.PixelSize.Y;

        /// <summary>Nothing draws here, so the image is the viewport's size in Godot's default clear colour.</summary>
        public override Image GetImage()
        {
            Image img = Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
            img.Fill(new Color(0.3f, 0.3f, 0.3f, 1f));
            return img;
        }
    }

    public class Image : Resource
    {
        public enum Format { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5 }

        int width, height;
        Format format;
        byte[] rgba = Array.Empty<byte>();   // 4 bytes a pixel whatever the format

        public int GetWidth() => width;
        public int GetHeight() => height;
        // the stand-in never holds a compressed (GPU) format
        public bool IsCompressed() => false;
        public Error Decompress() => Error.Ok;

        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            var img = new Image { width = width, height = height, format = format, rgba = new byte[width * height * 4] };
            if (!HasAlpha(format)) img.Fill(new Color(0, 0, 0, 1));
            return img;
        }

        internal Image Copy() => new Image { width = width, height = height, format = format, rgba = (byte[])rgba.Clone() };

        public Color GetPixel(int x, int y)
        {
            int i = Index(x, y);
            return new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
        }

        public void SetPixel(int x, int y, Color c)
        {
            int i = Index(x, y);
            if (format == Format.L8 || format == Format.La8)
            {
                byte l = Byte((c.R + c.G + c.B) / 3f);
                rgba[i] = rgba[i + 1] = rgba[i + 2] = l;
            }
            else
            {
                rgba[i] = Byte(c.R);
                rgba[i + 1] = format == Format.R8 ? (byte)0 : Byte(c.G);
                rgba[i + 2] = format == Format.R8 || format == Format.Rg8 ? (byte)0 : Byte(c.B);
            }
            rgba[i + 3] = HasAlpha(format) ? Byte(c.A) : (byte)255;
        }

        public void Fill(Color c)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) SetPixel(x, y, c);
        }

        /// <summary>Changes the format; channels the new format lacks are dropped (alpha becomes opaque).</summary>
        public void Convert(Format to)
        {
            format = to;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) SetPixel(x, y, GetPixel(x, y));
        }

        /// <summary>Reads a PNG file (8 bits a channel, not interlaced); null when it is missing or can't be read.</summary>
        public static Image LoadFromFile(string path)
        {
            string file = ProjectSettings.GlobalizePath(path);
            try { return Png.Read(File.ReadAllBytes(file)); }
            catch (Exception ex) { GD.PushError("Image.LoadFromFile " + path + ": " + ex.Message); return null; }
        }

        public Error SavePng(string path)
        {
            try { File.WriteAllBytes(ProjectSettings.GlobalizePath(path), Png.Write(width, height, rgba)); return Error.Ok; }
            catch (Exception ex) { GD.PushError("Image.SavePng " + path + ": " + ex.Message); return Error.FileCantWrite; }
        }

        /// <summary>
        /// Stand-in: writes the image as PNG bytes under the given name (a JPEG encoder would be
        /// larger than all the rest of this file, and the images saved here are blank viewport
        /// frames anyway); the file is a valid image of the right size, readable by any image tool.
        /// </summary>
        public Error SaveJpg(string path, float quality = 0.75f) => SavePng(path);

        int Index(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) throw new ArgumentOutOfRangeException($"pixel ({x}, {y}) outside {width}x{height}");
            return (y * width + x) * 4;
        }

        static bool HasAlpha(Format f) => f == Format.La8 || f == Format.Rgba8;
        static byte Byte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

        static class Png
        {
            static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

            internal static Image Read(byte[] data)
            {
                for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) throw new InvalidDataException("not a PNG file");
                int pos = 8, w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = BigEndian(data, pos);
                    string kind = Encoding.ASCII.GetString(data, pos + 4, 4);
                    int at = pos + 8;
                    if (kind == "IHDR")
                    {
                        w = BigEndian(data, at); h = BigEndian(data, at + 4);
                        depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12];
                    }
                    else if (kind == "PLTE") palette = data.AsSpan(at, len).ToArray();
                    else if (kind == "tRNS") trns = data.AsSpan(at, len).ToArray();
                    else if (kind == "IDAT") idat.Write(data, at, len);
                    else if (kind == "IEND") break;
                    pos = at + len + 4;   // data and CRC
                }
                if (depth != 8 || interlace != 0) throw new NotSupportedException("stand-in reads 8-bit, non-interlaced PNG only");
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("colour type " + type) };
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var line = new byte[stride];
                var img = new Image { width = w, height = h, rgba = new byte[w * h * 4],
                    format = type == 0 ? Format.L8 : type == 4 ? Format.La8 : type == 2 ? Format.Rgb8 : Format.Rgba8 };
                for (int y = 0; y < h; y++)
                {
                    int row = y * (stride + 1);
                    byte filter = bytes[row];
                    for (int x = 0; x < stride; x++)
                    {
                        int a = x >= channels ? line[x - channels] : 0, b = prev[x], c = x >= channels ? prev[x - channels] : 0;
                        int v = bytes[row + 1 + x];
                        v += filter switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => throw new InvalidDataException("filter " + filter) };
                        line[x] = (byte)v;
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = (y * w + x) * 4, s = x * channels;
                        byte r, g, bl, al = 255;
                        switch (type)
                        {
                            case 0: r = g = bl = line[s]; break;
                            case 4: r = g = bl = line[s]; al = line[s + 1]; break;
                            case 2: r = line[s]; g = line[s + 1]; bl = line[s + 2]; break;
                            case 3:
                                int p = line[s];
                                r = palette[p * 3]; g = palette[p * 3 + 1]; bl = palette[p * 3 + 2];
                                if (trns != null && p < trns.Length) al = trns[p];
                                break;
                            default: r = line[s]; g = line[s + 1]; bl = line[s + 2]; al = line[s + 3]; break;
                        }
                        img.rgba[o] = r; img.rgba[o + 1] = g; img.rgba[o + 2] = bl; img.rgba[o + 3] = al;
                    }
                    (prev, line) = (line, prev);
                }
                return img;
            }

            internal static byte[] Write(int w, int h, byte[] rgba)
            {
                var raw = new MemoryStream();
                for (int y = 0; y < h; y++) { raw.WriteByte(0); raw.Write(rgba, y * w * 4, w * 4); }
                var z = new MemoryStream();
                using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) { raw.Position = 0; raw.CopyTo(zs); }
                var ihdr = new byte[13];
                PutBigEndian(ihdr, 0, w); PutBigEndian(ihdr, 4, h);
                ihdr[8] = 8; ihdr[9] = 6;   // 8 bits a channel, RGBA
                var file = new MemoryStream();
                file.Write(Signature);
                Chunk(file, "IHDR", ihdr);
                Chunk(file, "IDAT", z.ToArray());
                Chunk(file, "IEND", Array.Empty<byte>());
                return file.ToArray();
            }

            static void Chunk(Stream s, string kind, byte[] body)
            {
                var head = new byte[8];
                PutBigEndian(head, 0, body.Length);
                Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
                s.Write(head);
                s.Write(body);
                var crc = new byte[4];
                PutBigEndian(crc, 0, (int)Crc(head.AsSpan(4, 4), body));
                s.Write(crc);
            }

            static readonly uint[] CrcTable = MakeCrcTable();

            static uint[] MakeCrcTable()
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                return t;
            }

            static uint Crc(ReadOnlySpan<byte> kind, byte[] body)
            {
                uint c = 0xFFFFFFFFu;
                foreach (byte b in kind) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
                foreach (byte b in body) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
                return c ^ 0xFFFFFFFFu;
            }

            static int Paeth(int a, int b, int c)
            {
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
            }

            static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
            static void PutBigEndian(byte[] d, int i, int v) { d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v; }
        }
    }
}
