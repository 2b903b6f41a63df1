using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrideZo
{
    /// <summary>
    /// Fast pixel access to a Bitmap between LockBits and UnlockBits, for 24-bit, 32-bit and 8-bit
    /// indexed images (the palette gives the colour of an indexed pixel).
    /// </summary>
    public class LockBitmap
    {
        private readonly Bitmap source;
        private BitmapData data;
        private byte[] pixels;
        private int depth;
        private Color[] palette;

        public LockBitmap(Bitmap source)
        {
            this.source = source;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void LockBits()
        {
            Width = source.Width;
            Height = source.Height;
            depth = Image.GetPixelFormatSize(source.PixelFormat);
            if (depth != 8 && depth != 24 && depth != 32)
            {
                throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
            }
            if (depth == 8) palette = source.Palette.Entries;
            data = source.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadWrite, source.PixelFormat);
            pixels = new byte[data.Stride * Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }

        public void UnlockBits()
        {
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            source.UnlockBits(data);
        }

        public Color GetPixel(int x, int y)
        {
            int i = y * data.Stride + x * depth / 8;
            if (depth == 8) return palette[pixels[i]];
            if (depth == 32) return Color.FromArgb(pixels[i + 3], pixels[i + 2], pixels[i + 1], pixels[i]);
            return Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
        }

        /// <summary>An indexed pixel takes the palette entry nearest in colour.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            int i = y * data.Stride + x * depth / 8;
            if (depth == 8)
            {
                pixels[i] = (byte)Nearest(color);
                return;
            }
            pixels[i] = color.B;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.R;
            if (depth == 32) pixels[i + 3] = color.A;
        }

        private int Nearest(Color color)
        {
            int best = 0, bestDistance = int.MaxValue;
            for (int k = 0; k < palette.Length; k++)
            {
                int dr = palette[k].R - color.R, dg = palette[k].G - color.G, db = palette[k].B - color.B;
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance) { best = k; bestDistance = distance; }
            }
            return best;
        }
    }
}
