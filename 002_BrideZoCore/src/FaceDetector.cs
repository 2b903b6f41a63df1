/*
 * Finds faces by running a pluggable detector over the whole bitmap and, optionally, over many
 * overlapping crops at several scales, then collapsing duplicate hits. DetectFaces drives these
 * passes. Detect crops a region, runs the backend, drops boxes cut by a crop seam and maps the
 * rest back to image pixels. TileRegions lays out the crops and Merge keeps one box per face.
 * Crops run in parallel, so the backend is called from several threads on the same source bitmap
 * at once.
 */
namespace BrideZo.Core;

using System.Runtime.ExceptionServices;
using SkiaSharp;

public static class FaceDetector
{
    internal const double MinimumTile = 120;

    /// <summary>
    /// Returns every face rectangle in image pixel coordinates.
    /// <paramref name="thorough"/> adds overlapping crops so the many faces in a crowd
    /// each find a home; interactive callers can skip that pass for responsiveness.
    /// </summary>
    public static List<RectD> DetectFaces(SKBitmap image, IFaceDetectionBackend backend, bool thorough = true)
    {
        var imageSize = new SizeD(image.Width, image.Height);
        // The whole-image pass always runs, so faces larger than any tile are still found.
        var boxes = Detect(image, backend, new RectD(0, 0, image.Width, image.Height), imageSize);
        if (thorough)
        {
            var tiles = TileRegions(image.Width, image.Height);
            var gate = new object();
            // Only the first failure from any tile is kept; later ones are discarded.
            ExceptionDispatchInfo? failure = null;
            var tileResults = new List<RectD>();
            Parallel.For(0, tiles.Count, index =>
            {
                try
                {
                    var found = Detect(image, backend, tiles[index], imageSize);
                    lock (gate) tileResults.AddRange(found);
                }
                catch (Exception exception)
                {
                    lock (gate) failure ??= ExceptionDispatchInfo.Capture(exception);
                }
            });
            // Rethrows only after every tile has finished and keeps the original stack trace, so
            // no partial result is returned.
            failure?.Throw();
            boxes.AddRange(tileResults);
        }
        // Tile hits arrive in thread order, so sorting top to bottom and then left to right makes
        // the output order stable.
        return Merge(boxes)
            .OrderBy(r => r.MinY).ThenBy(r => r.MinX)
            .ToList();
    }

    private static List<RectD> Detect(SKBitmap image, IFaceDetectionBackend backend, RectD region, SizeD imageSize)
    {
        // A region matching the image size means the whole-image pass, which reads the bitmap
        // directly without copying it.
        var isWholeImage = region.Size == imageSize;
        SKBitmap? crop = null;
        try
        {
            if (!isWholeImage)
            {
                var bounds = new SKRectI((int)region.MinX, (int)region.MinY, (int)region.MaxX, (int)region.MaxY);
                using var subset = new SKBitmap();
                // A failed subset gives no boxes for this tile rather than an error.
                if (!image.ExtractSubset(subset, bounds)) return [];
                crop = subset.Copy();
                if (crop is null) return [];
            }
            var target = crop ?? image;
            var targetSize = new SizeD(target.Width, target.Height);
            var results = new List<RectD>();
            foreach (var box in backend.Detect(target))
            {
                if (!isWholeImage)
                {
                    // Drop boxes that touch an interior tile edge (within 2% of the
                    // shorter tile side): such a face is clipped by the seam, and an
                    // overlapping crop or the whole-image pass holds it whole.
                    var edge = Math.Max(2, Math.Min(targetSize.Width, targetSize.Height) * 0.02);
                    // A border counts only when the tile side lies inside the image, so a box that
                    // touches the image's own frame is kept. For example, a 240×240 tile gives an
                    // edge of 4.8 px, and 2 px is the floor.
                    var clippedToInteriorTile = (box.MinX < edge && region.MinX > 0)
                                             || (box.MinY < edge && region.MinY > 0)
                                             || (box.MaxX > targetSize.Width - edge && region.MaxX < imageSize.Width)
                                             || (box.MaxY > targetSize.Height - edge && region.MaxY < imageSize.Height);
                    if (clippedToInteriorTile) continue;
                }
                // Backend boxes are in crop pixels; shifting them by the region origin puts them
                // in image pixels.
                results.Add(box.OffsetBy(region.MinX, region.MinY));
            }
            return results;
        }
        finally
        {
            crop?.Dispose();
        }
    }

    /// <summary>
    /// Overlapping tiles at up to five levels, with sides from a half down to a
    /// thirty-second of the longer image side (never below <see cref="MinimumTile"/>).
    /// Neighbouring tiles overlap by half a tile, so a face no larger than half a
    /// tile lies wholly inside one crop. Merging keeps the largest of a face's
    /// duplicate hits.
    /// </summary>
    internal static List<RectD> TileRegions(int imageWidth, int imageHeight)
    {
        var width = (double)imageWidth;
        var height = (double)imageHeight;
        List<RectD> Tiles(double size)
        {
            var tileWidth = Math.Min(size, width);
            var tileHeight = Math.Min(size, height);
            // The stride is half the nominal size even when the tile is clamped to a shorter image
            // side; such a side yields a single start anyway.
            var stride = size / 2;
            // When a side fits entirely, the fringe starts would all clamp to 0 and
            // duplicate the first tile; emit just that one instead.
            List<double> Starts(double total, double tile)
            {
                if (total <= tile) return [0];
                var starts = new List<double>();
                // Steps by the stride while the tile still ends short of the edge, then adds one
                // tile flush with the far edge. For a width of 1920 and a tile of 960, the starts
                // are 0, 480 and 960.
                for (var at = 0.0; at + tile < total; at += stride) starts.Add(at);
                starts.Add(total - tile);
                return starts;
            }
            var regions = new List<RectD>();
            foreach (var x in Starts(width, tileWidth))
                foreach (var y in Starts(height, tileHeight))
                    regions.Add(new RectD(x, y, tileWidth, tileHeight).Integral);
            return regions;
        }
        var longestSide = Math.Max(width, height);
        // Tile sides: a half, a quarter, an eighth, a sixteenth and a thirty-second
        // of the longer side, never below MinimumTile. A size that would cover
        // nearly the whole image, or repeats an earlier one, is skipped; where no
        // level qualifies, the whole-image pass still runs.
        var sizes = new List<double>();
        // For a 1920×1080 image the sizes are 960, 480, 240 and 120. The thirty-second rounds to
        // 60, is lifted to 120 and is skipped as a repeat. These levels give 6, 28, 120 and 527
        // tiles, 681 in all.
        double[] targetTiles = [2, 4, 8, 16, 32];
        foreach (var target in targetTiles)
        {
            var size = Math.Max(MinimumTile,
                Math.Round(longestSide / target, MidpointRounding.AwayFromZero));
            if (size < longestSide * 0.95 && !sizes.Contains(size)) sizes.Add(size);
        }
        var tiles = new List<RectD>();
        foreach (var size in sizes)
        {
            var levelTiles = Tiles(size);
            // The cap is checked per level, so the first level that would pass 700 is dropped
            // whole, along with every finer level after it.
            if (tiles.Count + levelTiles.Count > 700) break; // pathological-size backstop
            tiles.AddRange(levelTiles);
        }
        return tiles;
    }

    /// <summary>Collapse duplicate hits for the same face from overlapping tiles.</summary>
    internal static List<RectD> Merge(IEnumerable<RectD> boxes)
    {
        var merged = new List<RectD>();
        // Largest boxes come first, so the biggest hit for each face survives. Each box is tested
        // only against boxes already kept, never against discarded ones.
        foreach (var box in boxes.OrderByDescending(b => b.Width * b.Height))
        {
            if (merged.Any(other =>
            {
                var intersection = box.Intersection(other);
                if (intersection.IsNull || intersection.IsEmpty) return false;
                var area = intersection.Width * intersection.Height;
                var boxArea = box.Width * box.Height;
                var otherArea = other.Width * other.Height;
                var union = boxArea + otherArea - area;
                // Two boxes count as one face when intersection over union exceeds 0.35 or the
                // overlap covers more than 60% of the smaller box. A 50×50 box inside a 100×100
                // box has an IoU of 0.25 but is fully contained, so it is dropped.
                return area / union > 0.35 || area / Math.Min(boxArea, otherArea) > 0.6;
            })) continue;
            merged.Add(box);
        }
        return merged;
    }

    /// <summary>
    /// Flips y from a bottom-up 0–1 rectangle into top-left pixels. In a 1000×500 image, x 0.1, y
    /// 0.7 and a size of 0.2×0.2 become x 100, y 50 and a size of 200×100.
    /// </summary>
    internal static RectD ImageRect(RectD normalized, SizeD imageSize) =>
        new(normalized.MinX * imageSize.Width,
            (1 - normalized.MaxY) * imageSize.Height,
            normalized.Width * imageSize.Width,
            normalized.Height * imageSize.Height);
}
