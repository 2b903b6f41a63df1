/*
 * Stores everything that decides the output — one source bitmap, ordered annotations, optional
 * crop, padding and ratio — and derives the visible and canvas rectangles from them. Clone
 * deep-copies the annotations but shares the bitmap. HasSameContent compares only the editable
 * values, which lets undo and the recognition cache skip changes that have no effect.
 */
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>
/// The single source of truth for a document: rendering, saving, copying, crop and undo all read
/// from one <see cref="EditorState"/>, so they stay in agreement by construction.
/// </summary>
public sealed class EditorState
{
    /// <summary>The original image. Never modified.</summary>
    public SKBitmap Image { get; set; }
    /// <summary>
    /// List order is drawing order, and the last item is the frontmost.
    /// </summary>
    public List<Annotation> Annotations { get; set; } = [];

    /// <summary>
    /// Visible region in image coordinates. Annotations outside it are cropped away but remain
    /// in the document, so cropping never discards information.
    /// </summary>
    public RectD? CropRect { get; set; }
    public CanvasPadding Padding { get; set; } = new();
    public CanvasRatio Ratio { get; set; } = CanvasRatio.Auto;

    public EditorState(SKBitmap image) { Image = image; }

    public SizeD ImageSize => new(Image.Width, Image.Height);
    public RectD ImageRect => new(PointD.Zero, ImageSize);

    /// <summary>The visible crop region (the whole image when nothing is cropped, or when
    /// the crop is degenerate — a stored crop outside the image must not make a blank canvas).</summary>
    public RectD VisibleRect
    {
        get
        {
            if (CropRect is not { } crop) return ImageRect;
            // A crop of (−50, −50, 100, 100) on a 200×200 image yields (0, 0, 50, 50). A crop that
            // lies entirely outside the image falls back to the whole image.
            var intersection = crop.Intersection(ImageRect);
            return intersection.IsNull || intersection.Width < 1 || intersection.Height < 1
                ? ImageRect
                : intersection;
        }
    }

    /// <summary>
    /// Visible region after applying padding and the target ratio. This is the canvas both for
    /// display and for saving.
    /// </summary>
    public RectD CanvasRect
    {
        get
        {
            double p = Padding.EffectiveAmount;   // negative pads pull in instead of expand
            // Insetting by −p grows each side by p. A 100×50 visible region with p = 10 becomes
            // 120×70, and the ratio then expands it further.
            return Ratio.Expanding(VisibleRect.InsetBy(-p, -p));
        }
    }

    public EditorState Clone() => new(Image)
    {
        Annotations = Annotations.Select(a => a.Clone()).ToList(),
        Padding = Padding,
        Ratio = Ratio,
        CropRect = CropRect,
    };

    /// <summary>Whether rendered/saved content would differ.</summary>
    internal bool HasSameContent(EditorState other) =>
        Annotations.SequenceEqual(other.Annotations) && Padding == other.Padding
        && Ratio == other.Ratio
        && (CropRect is { } a ? CropRect == other.CropRect : other.CropRect is null);
}
