// Stand-in for Godot's images and textures (GodotSharp Image, Texture2D, ImageTexture,
// ViewportTexture, Color). There is no renderer: a viewport's texture is an image of the viewport's
// size in the default clear colour. Images are kept as 8-bit RGBA; PNG files are read and written for
// real, through BigGustave.
using System;
using System.IO;
using BigGustave;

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

        /// <summary>Nothing draws here, so the image is the viewport's size in Godot's default clear colour.</summary>
        public override Image GetImage()
        {
            Image img = Image.CreateEmpty(viewport.PixelSize.X, viewport.PixelSize.Y, false, Image.Format.Rgba8);
            img.Fill(new Color(0.3f, 0.3f, 0.3f, 1f));
            return img;
        }
    }

    public class Image : Resource
    {
        public enum Format { Rgba8 = 5 }

        int width, height;
        byte[] rgba = Array.Empty<byte>();   // 4 bytes a pixel

        public int GetWidth() => width;
        public int GetHeight() => height;
        // the stand-in never holds a compressed (GPU) format
        public bool IsCompressed() => false;
        public Error Decompress() => Error.Ok;

        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            return new Image { width = width, height = height, rgba = new byte[width * height * 4] };
        }

        internal Image Copy() => new Image { width = width, height = height, rgba = (byte[])rgba.Clone() };

        public Color GetPixel(int x, int y)
        {
            int i = Index(x, y);
            return new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
        }

        public void SetPixel(int x, int y, Color c)
        {
            int i = Index(x, y);
            rgba[i] = Byte(c.R);
            rgba[i + 1] = Byte(c.G);
            rgba[i + 2] = Byte(c.B);
            rgba[i + 3] = Byte(c.A);
        }

        public void Fill(Color c)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) SetPixel(x, y, c);
        }

        /// <summary>Changes the format; every image here is already in the one format there is.</summary>
        public void Convert(Format to) { }

        /// <summary>Reads a PNG file; null when it is missing or can't be read.</summary>
        public static Image LoadFromFile(string path)
        {
            try
            {
                Png png = Png.Open(ProjectSettings.GlobalizePath(path));
                Image img = CreateEmpty(png.Width, png.Height, false, Format.Rgba8);
                for (int y = 0; y < png.Height; y++)
                    for (int x = 0; x < png.Width; x++)
                    {
                        Pixel p = png.GetPixel(x, y);
                        int i = img.Index(x, y);
                        img.rgba[i] = p.R; img.rgba[i + 1] = p.G; img.rgba[i + 2] = p.B; img.rgba[i + 3] = p.A;
                    }
                return img;
            }
            catch (Exception ex) { GD.PushError("Image.LoadFromFile " + path + ": " + ex.Message); return null; }
        }

        public Error SavePng(string path)
        {
            try
            {
                PngBuilder png = PngBuilder.Create(width, height, true);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = Index(x, y);
                        png.SetPixel(new Pixel(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3], false), x, y);
                    }
                File.WriteAllBytes(ProjectSettings.GlobalizePath(path), png.Save());
                return Error.Ok;
            }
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

        static byte Byte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
    }
}
