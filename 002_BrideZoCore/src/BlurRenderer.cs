/*
 * Builds the redaction image for an annotation: its frame is snapped to whole pixels and clipped
 * to the base image, then looked up in the optional cache, and otherwise rendered and stored.
 * Gaussian blur draws a padded subset through a Skia surface. Pixelation averages raw 4-byte
 * pixels over a grid of square chunks anchored to the image's left and bottom edges, so a chunk's
 * colour depends on its place in the whole image and not on the selection.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>Blur/pixelate redaction of a region of the cached base image. Pixelation averages the
/// pixels covered by each chunk and fills the chunk with the rounded average.</summary>
internal static class BlurRenderer
{
    internal static (RectD Rect, SKImage Image)? Render(Annotation a, SKBitmap baseImage, BlurCache? cache)
    {
        var baseRect = new RectD(0, 0, baseImage.Width, baseImage.Height);
        RectD rect = a.Frame.Integral.Intersection(baseRect);
        // The negated comparison also rejects a NaN amount; empty or sub-pixel intersections give
        // no image.
        if (rect.IsNull || rect.Width < 1 || rect.Height < 1 || !(a.BlurAmount > 0)) return null;

        // The amount is stored in quarter steps, so 2.3 becomes 9.
        var key = new BlurCache.Key((int)rect.MinX, (int)rect.MinY, (int)rect.Width, (int)rect.Height, a.BlurStyle, (int)Math.Round(a.BlurAmount * 4, MidpointRounding.AwayFromZero));
        if (cache?.Image(key) is { } hit)
            return (rect, hit);

        var crop = new SKRectI(key.X, key.Y, key.X + key.W, key.Y + key.H);
        SKImage? result = a.BlurStyle switch
        {
            BlurStyle.Gaussian => Gaussian(baseImage, crop, a.BlurAmount),
            BlurStyle.Pixelate => Pixelate(baseImage, crop, Math.Max(1, a.BlurAmount)),
            _ => null
        };
        if (result is not null) cache?.Store(result, key);
        return result is null ? null : (rect, result);
    }

    /// <summary>Gaussian blur: expand the source by about 3× sigma, clamp at image bounds, blur, then
    /// crop back out so the edge replication stays at the original image border.</summary>
    private static SKImage? Gaussian(SKBitmap baseImage, SKRectI region, double sigma)
    {
        // Sigma 2 gives a pad of 7 pixels, so the blur at the region edge reads real neighbouring
        // pixels rather than clamped copies.
        int pad = (int)Math.Ceiling(sigma * 3) + 1;
        var expanded = new SKRectI(
            Math.Max(0, region.Left - pad), Math.Max(0, region.Top - pad),
            Math.Min(baseImage.Width, region.Right + pad), Math.Min(baseImage.Height, region.Bottom + pad));
        using var source = ImageCache.Get(baseImage).Subset(expanded);
        if (source is null) return null;

        using var surface = SKSurface.Create(new SKImageInfo(expanded.Width, expanded.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface is null) return null;
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using var filter = SKImageFilter.CreateBlur((float)sigma, (float)sigma, SKShaderTileMode.Clamp);
        using var paint = new SKPaint { ImageFilter = filter };
        canvas.DrawImage(source, 0, 0, SKSamplingOptions.Default, paint);
        using var full = surface.Snapshot();
        // Shifts the region into surface coordinates; with a pad of 7 and the region's left edge
        // at 20, it starts at column 7.
        return full.Subset(new SKRectI(region.Left - expanded.Left, region.Top - expanded.Top, region.Right - expanded.Left, region.Bottom - expanded.Top));
    }

    private static SKImage? Pixelate(SKBitmap baseImage, SKRectI region, double scale)
    {
        // Normalize may return the same bitmap or a new one; only a different object is disposed
        // afterwards.
        var normalized = ImageLoading.Normalize(baseImage);
        try
        {
            return PixelateNormalized(normalized, region, scale);
        }
        finally
        {
            if (!ReferenceEquals(normalized, baseImage)) normalized.Dispose();
        }
    }

    private static SKImage? PixelateNormalized(SKBitmap source, SKRectI region, double scale)
    {
        int width = source.Width;
        int height = source.Height;
        // Column x belongs to chunk j when its centre x + 0.5 lies in [j·scale, (j+1)·scale); with
        // scale 4, chunk 1 covers columns 4 to 7.
        int XStart(long j) => (int)Math.Clamp(Math.Ceiling(j * scale - 0.5), 0, width);
        int XEnd(long k) => (int)Math.Clamp(Math.Ceiling((k + 1) * scale - 0.5), 0, width);
        // Rows are counted up from the bottom edge: with height 10 and scale 4, chunk 0 is rows 6
        // to 9, chunk 1 is rows 2 to 5, and chunk 2 is clamped to rows 0 to 1.
        int YStart(long j) => (int)Math.Clamp(Math.Floor(height - (j + 1) * scale - 0.5) + 1, 0, height);
        int YEnd(long k) => (int)Math.Clamp(Math.Floor(height - k * scale - 0.5) + 1, 0, height);

        int rowBytes = source.RowBytes;
        IntPtr pixels = source.GetPixels();
        if (pixels == IntPtr.Zero) return null;

        int cropW = region.Width;
        int cropH = region.Height;
        var output = new byte[cropW * cropH * 4];
        // Picks the chunks holding the centres of the region's first and last columns and rows.
        // With a region spanning rows 3 to 6, height 10 and scale 4, k runs from 0 to 1.
        long jMin = (long)Math.Floor((region.Left + 0.5) / scale);
        long jMax = (long)Math.Floor((region.Right - 1 + 0.5) / scale);
        long kMin = (long)Math.Floor((height - (region.Bottom - 1 + 0.5)) / scale);
        long kMax = (long)Math.Floor((height - (region.Top + 0.5)) / scale);
        var row = new byte[width * 4];
        for (long k = kMin; k <= kMax; k++)
        {
            int yStart = YStart(k), yEnd = YEnd(k);
            for (long j = jMin; j <= jMax; j++)
            {
                int xStart = XStart(j), xEnd = XEnd(j);
                // Chunks clamped to nothing are skipped, which also keeps n from being zero.
                if (xEnd <= xStart || yEnd <= yStart) continue;
                long sb = 0, sg = 0, sr = 0, sa = 0;
                for (int y = yStart; y < yEnd; y++)
                {
                    // Each chunk is averaged over its full extent, even outside the region, so the
                    // edges match a pixelation of the whole image.
                    Marshal.Copy(pixels + y * rowBytes + xStart * 4, row, 0, (xEnd - xStart) * 4);
                    for (int i = 0; i < (xEnd - xStart) * 4; i += 4)
                    {
                        // The four bytes of each pixel are summed by position and written back to
                        // the same positions, so the source byte order is kept.
                        sb += row[i];
                        sg += row[i + 1];
                        sr += row[i + 2];
                        sa += row[i + 3];
                    }
                }

                long n = (long)(xEnd - xStart) * (yEnd - yStart);
                // Adding n/2 rounds half up: a sum of 5 over 2 pixels gives 3.
                byte b = (byte)((sb + n / 2) / n);
                byte g = (byte)((sg + n / 2) / n);
                byte r = (byte)((sr + n / 2) / n);
                byte a = (byte)((sa + n / 2) / n);

                // Only the part of the chunk that lies inside the region is written.
                int x0 = Math.Max(xStart, region.Left), x1 = Math.Min(xEnd, region.Right);
                int y0 = Math.Max(yStart, region.Top), y1 = Math.Min(yEnd, region.Bottom);
                for (int y = y0; y < y1; y++)
                {
                    int di = ((y - region.Top) * cropW + (x0 - region.Left)) * 4;
                    for (int x = x0; x < x1; x++)
                    {
                        output[di] = b;
                        output[di + 1] = g;
                        output[di + 2] = r;
                        output[di + 3] = a;
                        di += 4;
                    }
                }
            }
        }

        using var outBitmap = new SKBitmap(new SKImageInfo(cropW, cropH, SKColorType.Bgra8888, SKAlphaType.Premul));
        IntPtr outPixels = outBitmap.GetPixels();
        // Copied row by row because the bitmap's RowBytes may exceed cropW·4.
        for (int y = 0; y < cropH; y++)
            Marshal.Copy(output, y * cropW * 4, outPixels + y * outBitmap.RowBytes, cropW * 4);
        return SKImage.FromBitmap(outBitmap);
    }
}
