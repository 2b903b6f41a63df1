/*
 * Draws an EditorState in canvas space. Draw shifts the canvas so the canvas rect's top-left lands
 * at the origin, fills the padding, and clips the base image to the visible rect. It then draws
 * annotations in list order and puts the optional watermark on top. MakeImage sizes a bitmap from
 * the canvas rect or a fixed ratio pixel size and calls Draw into it. DrawAnnotation applies
 * per-annotation opacity and rotation, then dispatches on kind to helpers that share FillPaint,
 * FillAndStroke and PolygonPath. Each routine restores the canvas to the save count it took, so
 * the caller's matrix and clip come back unchanged.
 */
using SkiaSharp;

namespace BrideZo.Core;

/// Render <see cref="EditorState"/> to an SKCanvas / bitmap.
public static class Renderer
{
    /// <summary>Draw the full composition (padding + background + annotations) onto <paramref name="canvas"/> in canvas space.</summary>
    /// <param name="hiding">ids of annotations to skip entirely (used during inline text editing)</param>
    /// <param name="glyphsHidden">ids of text annotations whose geometry still draws but whose glyphs are skipped (selected-but-not-editing)</param>
    public static void Draw(EditorState state, SKCanvas canvas, ISet<Guid>? hiding = null, ISet<Guid>? glyphsHidden = null,
                            BlurCache? blurCache = null, string? watermark = null, PointD? watermarkPosition = null)
    {
        var canvasRect = state.CanvasRect;
        var visibleRect = state.VisibleRect;
        // The count saved here is restored at the end, which also unwinds the inner save and the
        // translation in one call.
        int save = canvas.Save();
        // Moves the canvas rect's top-left to the origin: a canvas rect starting at (-20, -20)
        // because of padding is shifted by +20 each way, so the padding corner lands on pixel 0.
        canvas.Translate((float)-canvasRect.MinX, (float)-canvasRect.MinY);

        // The canvas and visible rects differ only when there is padding, so the padding colour is
        // painted only then, under everything else.
        if (canvasRect != visibleRect)
        {
            using var pad = new SKPaint { Color = state.Padding.Color.ToSKColor(), Style = SKPaintStyle.Fill, IsAntialias = false };
            canvas.DrawRect(canvasRect.ToSK(), pad);
        }

        // The clip limits the base image to the visible rect; it is restored before the
        // annotations so that they can extend into the padding.
        canvas.Save();
        canvas.ClipRect(visibleRect.ToSK(), SKClipOperation.Intersect, antialias: false);
        DrawBitmap(state.Image, state.ImageRect, canvas);
        canvas.Restore();

        // Annotations draw in list order, so later entries paint over earlier ones.
        foreach (var a in state.Annotations)
        {
            if (hiding is not null && hiding.Contains(a.Id)) continue;
            // Glyphs are skipped only for ids in glyphsHidden; hidden annotations were already
            // skipped entirely above.
            DrawAnnotation(a, canvas, state.Image, blurCache, drawGlyphs: glyphsHidden is null || !glyphsHidden.Contains(a.Id));
        }

        if (watermark is not null) Watermark.Draw(watermark, canvas, canvasRect, watermarkPosition ?? Watermark.DefaultPosition);

        canvas.RestoreToCount(save);
    }

    /// <summary>Render the composition to a bitmap; a fixed ratio pixel size scales the composition to that size.</summary>
    public static SKBitmap? MakeImage(EditorState state, BlurCache? blurCache = null, string? watermark = null, PointD? watermarkPosition = null)
    {
        var canvasRect = state.CanvasRect;
        // Fractional sizes round away from zero, so a width of 100.5 becomes 101.
        int width = (int)Math.Round(canvasRect.Width, MidpointRounding.AwayFromZero);
        int height = (int)Math.Round(canvasRect.Height, MidpointRounding.AwayFromZero);
        double scale = 1.0;
        bool opaque = false;
        // With a fixed pixel size, only the width sets the scale: a canvas 400 wide exported at
        // 1200×900 draws at scale 3. The Width > 0 check keeps the division defined.
        if (state.Ratio.PixelSize is { } size && canvasRect.Width > 0)
        {
            width = size.Width; height = size.Height;
            scale = size.Width / canvasRect.Width;
            opaque = true; // flatten over white
        }

        // An empty or negative size yields no bitmap rather than an exception.
        if (width <= 0 || height <= 0) return null;
        var bitmap = new SKBitmap();
        // A failed pixel allocation disposes the bitmap and returns null, so callers must handle a
        // null result.
        if (!bitmap.TryAllocPixels(new SKImageInfo(width, height, SKColorType.Bgra8888,
                opaque ? SKAlphaType.Opaque : SKAlphaType.Premul)))
        {
            bitmap.Dispose();
            return null;
        }
        using (var canvas = new SKCanvas(bitmap))
        {
            // Fixed-size exports start from white to match the opaque alpha type; otherwise areas
            // that are not drawn stay transparent.
            canvas.Clear(opaque ? SKColors.White : SKColors.Transparent);
            canvas.Scale((float)scale);
            Draw(state, canvas, blurCache: blurCache, watermark: watermark, watermarkPosition: watermarkPosition);
        }
        return bitmap;
    }

    /// <summary>Draw the source bitmap at <paramref name="rect"/>, unfiltered when the blit is pixel exact and
    /// <paramref name="smooth"/> is not requested.</summary>
    internal static void DrawBitmap(SKBitmap bitmap, RectD rect, SKCanvas canvas, bool smooth = false)
    {
        // Empty bitmaps or empty target rects draw nothing.
        if (bitmap.Width <= 0 || bitmap.Height <= 0 || rect.Width <= 0 || rect.Height <= 0) return;
        DrawImage(ImageCache.Get(bitmap), rect, canvas, smooth);
    }

    /// <see cref="DrawBitmap"/> for an image already wrapped in an <see cref="SKImage"/> (a blur region, or the cached base).
    internal static void DrawImage(SKImage image, RectD rect, SKCanvas canvas, bool smooth = false)
    {
        // Default sampling is used only for an exact 1:1 blit, which keeps screenshot pixels
        // crisp; any scaled, rotated or fractional draw falls back to smooth sampling.
        var sampling = !smooth && IsPixelExact(image, rect, canvas.TotalMatrix) ? default : SmoothSampling;
        canvas.DrawImage(image, rect.ToSK(), sampling);
    }

    /// <summary>Bilinear sampling with linear mipmap blending for rescaled draws.</summary>
    static readonly SKSamplingOptions SmoothSampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>
    /// Exact means the rect size matches the image size within 0.0001, the matrix has unit scale
    /// and no skew, and the device origin is a whole pixel: TransX 20 with MinX 10 gives 30 and is
    /// exact, while MinX 10.5 is not.
    /// </summary>
    private static bool IsPixelExact(SKImage image, RectD rect, SKMatrix m)
    {
        bool Near(double a, double b) => Math.Abs(a - b) < 0.0001;
        bool Integral(double v) => Near(v, Math.Round(v));
        return Near(rect.Width, image.Width) && Near(rect.Height, image.Height)
            && Near(m.ScaleX, 1) && Near(m.ScaleY, 1) && Near(m.SkewX, 0) && Near(m.SkewY, 0)
            && Integral(m.TransX + rect.MinX) && Integral(m.TransY + rect.MinY);
    }

    internal static void DrawAnnotation(Annotation a, SKCanvas canvas, SKBitmap baseImage, BlurCache? blurCache,
                                         bool drawGlyphs = true)
    {
        // Everything below, including the optional opacity layer and the rotation, is undone by
        // the final RestoreToCount.
        int save = canvas.Save();
        if (a.Opacity < 1)
        {
            // Translucent annotations draw into one layer composited at that alpha, so overlapping
            // fill and stroke do not double-blend; opacity 0.5 gives alpha 128.
            using var alpha = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(a.Opacity, 0, 1))) };
            canvas.SaveLayer(alpha);
        }

        // Rotation pivots on the frame centre: translate to the centre, rotate, then translate
        // back.
        if (a.Kind.CanRotate() && a.Rotation != 0)
        {
            var center = a.Frame.Center;
            canvas.Translate((float)center.X, (float)center.Y);
            canvas.RotateRadians((float)a.Rotation);
            canvas.Translate((float)-center.X, (float)-center.Y);
        }

        switch (a.Kind)
        {
            case AnnotationKind.Rectangle:
                // The corner radius is capped at half the shorter side: a 40×100 frame with radius
                // 30 uses 20.
                float r = (float)Math.Min(a.CornerRadius, Math.Min(a.Frame.Width, a.Frame.Height) / 2);
                using (var path = new SKPath())
                {
                    path.AddRoundRect(a.Frame.ToSK(), r, r);
                    FillAndStroke(path, a, SKStrokeJoin.Miter, canvas);
                }
                break;
            case AnnotationKind.Ellipse:
                using (var path = new SKPath())
                {
                    path.AddOval(a.Frame.ToSK());
                    FillAndStroke(path, a, SKStrokeJoin.Round, canvas);
                }
                break;
            case AnnotationKind.Polygon:
                // Polygons with fewer than three points draw nothing.
                if (a.Points.Count >= 3)
                {
                    using var path = PolygonPath(a.Points);
                    FillAndStroke(path, a, SKStrokeJoin.Round, canvas);
                }
                break;
            case AnnotationKind.Arrow:
                DrawArrow(a, canvas);
                break;
            case AnnotationKind.Text:
                DrawText(a, canvas, drawGlyphs);
                break;
            case AnnotationKind.Blur:
                DrawBlur(a, baseImage, blurCache, canvas);
                break;
            case AnnotationKind.Sticker:
                DrawSticker(a, canvas);
                break;
        }

        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// Always closes the path; arrow bodies and heads use it as well as polygons.
    /// </summary>
    private static SKPath PolygonPath(IReadOnlyList<PointD> points)
    {
        var path = new SKPath();
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i].ToSK();
            if (i == 0) path.MoveTo(p); else path.LineTo(p);
        }
        path.Close();
        return path;
    }

    private static SKPaint FillPaint(RGBAColor color) => new()
    {
        Color = color.ToSKColor(), Style = SKPaintStyle.Fill, IsAntialias = true,
    };

    private static void DrawBlur(Annotation a, SKBitmap baseImage, BlurCache? cache, SKCanvas canvas)
    {
        // BlurRenderer returns the blurred buffer with its rect, or nothing, in which case the
        // region is left undrawn.
        var blurred = BlurRenderer.Render(a, baseImage, cache);
        if (blurred is not { } result) return;
        var (bufferRect, image) = result;
        float radius = (float)Math.Min(a.CornerRadius, Math.Min(a.Frame.Width, a.Frame.Height) / 2);
        using var clip = new SKPath();
        clip.AddRoundRect(a.Frame.ToSK(), radius, radius);
        // The blurred buffer is clipped to the frame's rounded rect; DrawAnnotation's restore
        // removes this clip afterwards.
        canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
        DrawImage(image, bufferRect, canvas);
    }

    /// <summary>
    /// Fill is drawn before stroke, so the stroke, centred on the path edge, covers the fill's
    /// border; a zero line width means fill only.
    /// </summary>
    private static void FillAndStroke(SKPath path, Annotation a, SKStrokeJoin join, SKCanvas canvas)
    {
        if (a.FillColor is { } fill)
        {
            using var fillPaint = FillPaint(fill);
            canvas.DrawPath(path, fillPaint);
        }
        if (a.LineWidth > 0)
        {
            using var stroke = new SKPaint
            {
                Color = a.StrokeColor.ToSKColor(), Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)a.LineWidth, StrokeJoin = join, StrokeMiter = 10, IsAntialias = true,
            };
            canvas.DrawPath(path, stroke);
        }
    }

    private static void DrawArrow(Annotation a, SKCanvas canvas)
    {
        // An arrow is two filled polygons painted in StrokeColor; a null shape draws nothing.
        var shape = a.ArrowShape();
        if (shape is null) return;
        using var bodyPath = PolygonPath(shape.Body);
        using var headPath = PolygonPath(shape.Head);
        // Both passes drawn as one group behind a single shadow filter = a shadow of the
        // combined shape.
        float shadowOffset = (float)Math.Max(1, a.LineWidth * 0.5);
        // For LineWidth 4 the shadow is offset down by 2 with a blur sigma of 4.4 / 2 = 2.2; thin
        // lines are held at least 1 and 2.
        double sw = Math.Max(2, a.LineWidth * 1.1);
        using var shadow = SKImageFilter.CreateDropShadow(0, shadowOffset, (float)(sw / 2), (float)(sw / 2), new SKColor(0, 0, 0, (byte)Math.Round(0.32 * 255)));
        using var shadowPaint = new SKPaint { ImageFilter = shadow };
        canvas.SaveLayer(shadowPaint);
        // The outline paints each polygon filled and stroked at twice OutlineWidth before the main
        // fill; the main fill then covers the inner half, leaving OutlineWidth visible outside.
        if (a.OutlineColor is { } outline && a.OutlineWidth > 0)
        {
            using var outlineFill = FillPaint(outline);
            using var outlineStroke = new SKPaint
            {
                Color = outline.ToSKColor(), Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)(a.OutlineWidth * 2), StrokeJoin = SKStrokeJoin.Round, IsAntialias = true,
            };
            foreach (var path in new[] { bodyPath, headPath })
            {
                canvas.DrawPath(path, outlineFill);
                canvas.DrawPath(path, outlineStroke);
            }
        }
        using var stroke = FillPaint(a.StrokeColor);
        canvas.DrawPath(bodyPath, stroke);
        canvas.DrawPath(headPath, stroke);
        // Popping the shadow layer composites outline and fill together with the one drop shadow.
        canvas.Restore();
    }

    private static void DrawText(Annotation a, SKCanvas canvas, bool drawGlyphs)
    {
        // The font-size padding also sets the background's corner radius, capped at half the
        // frame's shorter side.
        double padding = TextLayout.Padding(a.FontSize);

        if (a.FillColor is { } fill)
        {
            float fillRadius = (float)Math.Min(padding, Math.Min(a.Frame.Width, a.Frame.Height) / 2);
            using var fillPaint = FillPaint(fill);
            canvas.DrawRoundRect(a.Frame.ToSK(), fillRadius, fillRadius, fillPaint);
        }
        var layout = TextLayout.Build(a.Text, a.FontSize, a.Bold ? 700 : 400);
        // The ceiled layout size is centred in the frame: a 50.3-wide layout becomes 51, so with
        // MidX 100 it starts at 74.5.
        double w = Math.Ceiling(layout.Width), h = Math.Ceiling(layout.Height), left = a.Frame.MidX - w / 2, top = a.Frame.MidY - h / 2;
        if (a.OutlineColor is { } textOutline && a.OutlineWidth > 0)
        {
            using var outlinePaint = new SKPaint
            {
                Color = textOutline.ToSKColor(), Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)(a.OutlineWidth * 2), StrokeJoin = SKStrokeJoin.Round, IsAntialias = true,
            };
            // Stroke-only outline outside the glyph fill, not translating shifted copies.
            layout.Draw(canvas, left, top, outlinePaint, skipEmoji: true);
        }
        // With glyphs hidden, the background and outline have already been drawn and only the
        // glyph fill is skipped.
        if (!drawGlyphs) return;
        using var glyphs = FillPaint(a.StrokeColor);
        layout.Draw(canvas, left, top, glyphs, skipEmoji: false);
    }

    /// <summary>Draw an emoji string into <paramref name="rect"/>: each cluster is laid out in its own 200-unit cell, shrunk to fit it,
    /// and the row of cells is aspect-fit and centered.</summary>
    internal static void DrawEmoji(string emoji, RectD rect, SKCanvas canvas)
    {
        var clusters = EmojiRendering.Clusters(emoji);
        if (clusters.Count == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        // The scale fits a row of 200-unit cells: two clusters in a 100×80 rect give min(100/400,
        // 80/200) = 0.25.
        double scale = Math.Min(rect.Width / (EmojiRendering.ReferenceSize * clusters.Count), rect.Height / EmojiRendering.ReferenceSize);
        canvas.Save();
        canvas.Translate((float)rect.MidX, (float)rect.MidY);
        canvas.Scale((float)scale);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Fill };
        for (int i = 0; i < clusters.Count; i++)
        {
            var c = clusters[i];
            if (c.Width <= 0 || c.Height <= 0) continue;
            // Clusters wider or taller than their cell shrink to fit, but small ones are never
            // enlarged.
            double f = Math.Min(1, Math.Min(EmojiRendering.ReferenceSize / c.Width, EmojiRendering.ReferenceSize / c.Height));
            canvas.Save();
            // Cells are centred on the rect's centre: with two clusters the offsets are -100 and
            // +100 before scaling.
            canvas.Translate((float)((i - (clusters.Count - 1) / 2.0) * EmojiRendering.ReferenceSize), 0);
            canvas.Scale((float)f);
            using var font = TextLayout.MakeFont(c.Typeface, EmojiRendering.ReferenceSize);
            // Drawing at the negated cluster centre puts that centre on the cell's centre.
            canvas.DrawText(c.Text, (float)-c.CenterX, (float)-c.CenterY, SKTextAlign.Left, font, paint);
            canvas.Restore();
        }
        canvas.Restore();
    }

    internal static void DrawSticker(Annotation a, SKCanvas canvas)
    {
        var source = a.Sticker;
        if (source is null) return;
        // An emoji sticker takes priority over an image; image stickers always use smooth
        // sampling, since they are normally rescaled.
        if (source.AsEmoji is { } emoji)
        {
            DrawEmoji(emoji, a.Frame, canvas);
            return;
        }
        if (source.AsImage is { } img) DrawBitmap(img.Image, a.Frame, canvas, smooth: true);
    }
}
