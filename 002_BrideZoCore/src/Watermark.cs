/*
 * Places a small text pill over a captured image. Its position is kept as a fraction of the travel
 * rectangle, which is the canvas inset by a margin that scales with the font, minus the pill's own
 * size. Position turns a dropped pill origin into that fraction, snapping it to edges and middles,
 * and PillRect turns the fraction back into a box. Draw paints that box. Each of the three
 * measures the pill again through MetricsFor, so they agree only when given the same text and
 * canvas.
 */
namespace BrideZo.Core;

/// <summary>The watermark: <c>brideZo by Sam Rivers</c>, a capsule laid over the image.</summary>
public static class Watermark
{
    /// <remarks>The text the pill shows.</remarks>
    public const string Text = "brideZo by Sam Rivers";

    /// <remarks>The UI's bold.</remarks>
    private const int Weight = 600;

    /// <summary>The point size for a canvas — the shorter side's 2.5%, held to 11–28.</summary>
    internal static double FontSize(RectD canvas) =>
        Math.Min(28.0, Math.Max(11.0, Math.Min(canvas.Width, canvas.Height) * 0.025));

    /// <summary>
    /// The pill's font size, padding, margin, text layout and size: the text measured at
    /// the size the canvas sets. One place, so the position math and the drawing both
    /// see the same pill.
    /// </summary>
    private static Metrics MetricsFor(string text, RectD canvas)
    {
        // A 1920×1080 canvas gives 1080 × 0.025 = 27 points, and a 400×300 canvas gives 7.5, which
        // is raised to 11. The 28 ceiling applies once the shorter side passes 1120.
        double fontSize = FontSize(canvas);
        TextLayoutResult layout = TextLayout.Build(text, fontSize, Weight);
        // Padding and margin are multiples of the font size, so the pill keeps the same
        // proportions on every canvas size.
        double padX = fontSize * 0.6;
        double padY = fontSize * 0.3;
        return new Metrics(
            fontSize, padX, padY, /*margin*/ fontSize * 0.8,
            layout, new SizeD(layout.Width + padX * 2, layout.Height + padY * 2));
    }

    /// <summary>The rectangle the pill can travel in: inside the inset, by the pill's size.</summary>
    private static RectD Travel(Metrics metrics, RectD canvas) => new(
        canvas.MinX + metrics.Margin, canvas.MinY + metrics.Margin,
        Math.Max(0, canvas.Width - metrics.Margin * 2 - metrics.PillSize.Width),
        Math.Max(0, canvas.Height - metrics.Margin * 2 - metrics.PillSize.Height));

    /// <summary>
    /// Where a position puts the pill – a fraction (0,0–1,1) of the travel rectangle.
    /// Out of the range pin; an empty travel sits the pill at its origin.
    /// </summary>
    public static RectD PillRect(string text, RectD canvas, PointD position)
    {
        Metrics metrics = MetricsFor(text, canvas);
        RectD travel = Travel(metrics, canvas);
        // Clamping pins a fraction outside 0–1 to the nearest edge of the travel rectangle. When
        // the travel has zero width or height, any fraction lands the pill at the travel origin on
        // that axis.
        double fx = Math.Min(Math.Max(position.X, 0), 1);
        double fy = Math.Min(Math.Max(position.Y, 0), 1);
        return new RectD(
            new PointD(travel.MinX + travel.Width * fx, travel.MinY + travel.Height * fy),
            metrics.PillSize);
    }

    /// <summary>
    /// What the user's drop gives: the pill origin's fraction of the travel rectangle,
    /// an axis snapped to 0, ½ or 1 when within <paramref name="snap"/> of it – an
    /// edge, middle or corner. An empty travel is a one-point region, read as 1.
    /// </summary>
    public static PointD Position(
        PointD pillOrigin, string text, RectD canvas, double snap = 0.03)
    {
        RectD travel = Travel(MetricsFor(text, canvas), canvas);

        // With the default snap of 0.03, a fraction of 0.48 lies within 0.02 of 0.5 and becomes
        // 0.5, while 0.46 stays 0.46. Stops are tried lowest first, so a snap of 0.25 or more
        // sends a value halfway between two stops to the lower one.
        static double Axis(double value, double low, double length, double tolerance)
        {
            // The negated comparison also catches a NaN length. Returning 1 is harmless because
            // PillRect places the pill at the travel origin for any fraction on an empty axis.
            if (!(length > 0)) return 1;
            double fraction = Math.Min(Math.Max((value - low) / length, 0), 1);
            foreach (double stop in new[] { 0.0, 0.5, 1.0 })
                if (Math.Abs(fraction - stop) <= tolerance) return stop;
            return fraction;
        }

        return new PointD(
            Axis(pillOrigin.X, travel.MinX, travel.Width, snap),
            Axis(pillOrigin.Y, travel.MinY, travel.Height, snap));
    }

    /// <summary>Draws the pill at its padded box's top-left, the text over a dark fill.</summary>
    internal static void Draw(string text, SkiaSharp.SKCanvas surface, RectD canvas, PointD position)
    {
        Metrics metrics = MetricsFor(text, canvas);
        RectD pill = PillRect(text, canvas, position);

        // Save and Restore bracket the drawing, so the caller's canvas state is the same
        // afterwards.
        surface.Save();
        // A corner radius of half the pill's height rounds both ends fully, which gives the
        // capsule shape.
        using (SkiaSharp.SKPaint paint = new() { Color = RGBAColor.Black.WithAlpha(0.45).ToSKColor(), Style = SkiaSharp.SKPaintStyle.Fill, IsAntialias = true })
            surface.DrawRoundRect(pill.ToSK(), (float)(pill.Height / 2), (float)(pill.Height / 2), paint);
        using (SkiaSharp.SKPaint paint = new() { Color = RGBAColor.White.WithAlpha(0.95).ToSKColor(), Style = SkiaSharp.SKPaintStyle.Fill, IsAntialias = true })
            metrics.Layout.Draw(surface, pill.MinX + metrics.PadX, pill.MinY + metrics.PadY, paint, false);
        surface.Restore();
    }

    /// <remarks>Bottom right — the UI's default.</remarks>
    public static readonly PointD DefaultPosition = new(1, 1);

    /// <summary>
    /// What <see cref="MetricsFor"/> exists for: one measurement, handed both ways.
    /// <see cref="Layout"/> is the text the pill draws; <see cref="PillSize"/>
    /// is the text plus its padding, what the travel rectangle subtracts.
    /// </summary>
    private sealed record Metrics(
        double FontSize, double PadX, double PadY, double Margin,
        TextLayoutResult Layout, SizeD PillSize);
}
