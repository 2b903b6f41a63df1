/*
 * Holds the editor's working style as an immutable record and moves values between it and an
 * annotation. Syncing reads a selected annotation in, dividing sizes by unit. Apply writes every
 * relevant value to a new annotation, multiplying sizes by unit. ApplyChanges compares against an
 * earlier style and writes only the fields that differ, so one edited control does not overwrite
 * the annotation's other values. The annotation's kind decides which fields each call touches:
 * CanFill, HasLineWidth and HasOutline gate the shared groups, and a per-kind switch handles the
 * rest.
 */
namespace BrideZo.Core;

/// <summary>
/// The user's working styling for the annotation tools.
/// selecting an annotation loads its styling in here, changing a value restyles it on canvas.
/// </summary>
public sealed record ToolStyle
{
    /// <summary>Size levels cycled by all drawings except text; index 1 is the default.</summary>
    public static readonly IReadOnlyList<double> LineWidthLevels = [2.5d, 4d, 8d];

    /// <summary>Text size levels cycled by the text tool; in the same scale as
    /// <see cref="LineWidthLevels"/>; index 1 is the default.</summary>
    public static readonly IReadOnlyList<double> FontSizeLevels = [20d, 28d, 44d];

    public RGBAColor StrokeColor { get; init; } = RGBAColor.Red;
    public bool FillEnabled { get; init; } = false;
    public RGBAColor FillColor { get; init; } = RGBAColor.Black;
    /// <summary>
    /// Starts at the middle preset, 4. When this is 0 or less, CycleSize returns null for the
    /// drawing kinds instead of jumping to a preset.
    /// </summary>
    public double LineWidth { get; init; } = LineWidthLevels[1];
    public double CornerRadius { get; init; } = 0;
    public double Opacity { get; init; } = 1.0d;

    /// <summary>
    /// Starts at the middle text preset, 28, and is scaled by unit like the line sizes.
    /// </summary>
    public double FontSize { get; init; } = FontSizeLevels[1];
    public bool Bold { get; init; } = true;
    public BlurStyle BlurStyle { get; init; } = BlurStyle.Pixelate;

    /// <summary>
    /// Kept in display scale and multiplied by unit on Apply, the same as the sizes.
    /// </summary>
    public double BlurAmount { get; init; } = 14d;
    public bool OutlineEnabled { get; init; } = true;
    public RGBAColor OutlineColor { get; init; } = RGBAColor.White;
    /// <summary>
    /// Written to outline-capable annotations even while the outline is off, so turning it back on
    /// keeps this width.
    /// </summary>
    public double OutlineWidth { get; init; } = 2.5d;
    /// <summary>
    /// Unlike the sizes, the bend is copied as is in Syncing and Apply, with no unit conversion.
    /// </summary>
    public double ArrowBend { get; init; }

    /// <summary>The working styling with the next size level for the kind, or null for kinds
    /// without size levels. Text cycles the text levels, everything else the line width levels.</summary>
    public ToolStyle? CycleSize(AnnotationKind kind) => kind switch
    {
        AnnotationKind.Text =>
            this with { FontSize = NextLevel(FontSize, FontSizeLevels) },
        AnnotationKind.Rectangle or AnnotationKind.Ellipse
            or AnnotationKind.Polygon or AnnotationKind.Arrow when LineWidth > 0d =>
            this with { LineWidth = NextLevel(LineWidth, LineWidthLevels) },
        _ => null,
    };

    /// <summary>The level after the one nearest <paramref name="value"/>, wrapping around to the smallest.</summary>
    private static double NextLevel(double value, IReadOnlyList<double> levels)
    {
        // Finds the preset closest to value, so a width synced from an annotation that matches no
        // preset still snaps to a neighbour. On a tie the lower index wins because the comparison
        // is strict.
        int nearest = 0;
        for (int i = 1; i < levels.Count; i++)
        {
            if (Math.Abs(levels[i] - value) < Math.Abs(levels[nearest] - value)) { nearest = i; }
        }
        // For example, value 5 is 2.5, 1 and 3 away from the presets, so the nearest is index 1
        // and the result is 8. Value 8 gives index 2, and (2 + 1) % 3 wraps to 2.5.
        return levels[(nearest + 1) % levels.Count];
    }

    /// <summary>The <paramref name="baseStyle"/> working styling picked up from an annotation's
    /// own styling: own values for whatever each kind shares, the base's remaining tool settings
    /// otherwise. Line and font sizes go through <paramref name="unit"/> — the annotation's
    /// styling is in image units while the working styling is the device-independent scale.</summary>
    public static ToolStyle Syncing(Annotation annotation, double unit, ToolStyle baseStyle)
    {
        // Starts from baseStyle so that fields this kind does not carry keep the user's current
        // tool settings. Opacity is taken for every kind.
        var style = baseStyle with { Opacity = annotation.Opacity };
        if (annotation.Kind.CanFill())
        {
            // A null fill colour reads as fill off, and the base's FillColor is then kept, so
            // re-enabling fill brings back the previous colour.
            style = style with { FillEnabled = annotation.FillColor != null };
            if (annotation.FillColor is RGBAColor fill) { style = style with { FillColor = fill }; }
        }
        // Dividing by unit turns image units into display scale: line width 8 with unit 2 gives 4.
        // A zero unit would give an infinite or NaN width.
        if (annotation.Kind.HasLineWidth()) { style = style with { LineWidth = annotation.LineWidth / unit }; }
        if (annotation.Kind.HasOutline())
        {
            style = style with { OutlineEnabled = annotation.OutlineColor != null };
            if (annotation.OutlineColor is RGBAColor outline) { style = style with { OutlineColor = outline }; }
            // Only a positive outline width is copied; 0 or less leaves the base's width in place.
            if (annotation.OutlineWidth > 0d) { style = style with { OutlineWidth = annotation.OutlineWidth / unit }; }
        }
        // Blur takes no stroke colour. Kinds not listed here keep only the shared values set
        // above.
        style = annotation.Kind switch
        {
            AnnotationKind.Rectangle => style with { StrokeColor = annotation.StrokeColor, CornerRadius = annotation.CornerRadius / unit },
            AnnotationKind.Ellipse or AnnotationKind.Polygon => style with { StrokeColor = annotation.StrokeColor },
            AnnotationKind.Arrow => style with { StrokeColor = annotation.StrokeColor, ArrowBend = annotation.ArrowBend },
            AnnotationKind.Text => style with { StrokeColor = annotation.StrokeColor, FontSize = annotation.FontSize / unit, Bold = annotation.Bold },
            AnnotationKind.Blur => style with { CornerRadius = annotation.CornerRadius / unit, BlurStyle = annotation.BlurStyle, BlurAmount = annotation.BlurAmount / unit },
            _ => style,
        };
        return style;
    }

    /// <summary>Applies the whole working styling to a freshly drawn annotation. Line and font
    /// sizes are interpreted in the device-independent display scale and converted through
    /// <paramref name="unit"/>; flags convert back to optionals.</summary>
    public void Apply(Annotation annotation, double unit)
    {
        // Mirrors Syncing: sizes are multiplied by unit, so width 4 with unit 2 becomes 8, and
        // disabled flags become null colours.
        annotation.Opacity = Opacity;
        if (annotation.Kind.CanFill())
        {
            // A null fill is exactly what Syncing reads back as fill disabled.
            annotation.FillColor = FillEnabled ? FillColor : null;
        }
        if (annotation.Kind.HasLineWidth())
        {
            annotation.LineWidth = LineWidth * unit;
        }
        if (annotation.Kind.HasOutline())
        {
            annotation.OutlineColor = OutlineEnabled ? OutlineColor : null;
            annotation.OutlineWidth = OutlineWidth * unit;
        }
        // Kinds not listed get only the shared values written above.
        switch (annotation.Kind)
        {
            case AnnotationKind.Rectangle:
                annotation.StrokeColor = StrokeColor;
                annotation.CornerRadius = CornerRadius * unit;
                break;
            case AnnotationKind.Ellipse or AnnotationKind.Polygon:
                annotation.StrokeColor = StrokeColor;
                break;
            case AnnotationKind.Arrow:
                annotation.StrokeColor = StrokeColor;
                annotation.ArrowBend = ArrowBend;
                break;
            case AnnotationKind.Text:
                annotation.StrokeColor = StrokeColor;
                annotation.FontSize = FontSize * unit;
                annotation.Bold = Bold;
                annotation.RefreshTextFrame(keepingCenter: false);
                break;
            case AnnotationKind.Blur:
                annotation.CornerRadius = CornerRadius * unit;
                annotation.BlurStyle = this.BlurStyle;
                annotation.BlurAmount = BlurAmount * unit;
                break;
        }
    }

    /// <summary>Applies only what differs from <paramref name="old"/>. Line and font sizes
    /// convert through <paramref name="unit"/>; a text size or weight change refreshes the
    /// text frame.</summary>
    public void ApplyChanges(ToolStyle old, Annotation annotation, double unit)
    {
        // Each field is compared with old and written only if it changed, so the annotation's own
        // differing values survive an edit to an unrelated control.
        if (Opacity != old.Opacity) { annotation.Opacity = Opacity; }
        // Enabled and colour are checked together because both feed the single nullable FillColor.
        if (annotation.Kind.CanFill() &&
            (FillEnabled != old.FillEnabled || FillColor != old.FillColor))
        {
            annotation.FillColor = FillEnabled ? FillColor : null;
        }
        if (annotation.Kind.HasLineWidth() && LineWidth != old.LineWidth)
        {
            annotation.LineWidth = LineWidth * unit;
        }
        if (annotation.Kind.HasOutline())
        {
            // As with fill, either a toggle or a colour change rewrites the nullable OutlineColor.
            if (OutlineEnabled != old.OutlineEnabled || OutlineColor != old.OutlineColor)
            {
                annotation.OutlineColor = OutlineEnabled ? OutlineColor : null;
            }
            if (OutlineWidth != old.OutlineWidth)
            {
                annotation.OutlineWidth = OutlineWidth * unit;
            }
        }
        switch (annotation.Kind)
        {
            case AnnotationKind.Rectangle:
                if (StrokeColor != old.StrokeColor) { annotation.StrokeColor = StrokeColor; }
                if (CornerRadius != old.CornerRadius) { annotation.CornerRadius = CornerRadius * unit; }
                break;
            case AnnotationKind.Ellipse or AnnotationKind.Polygon:
                if (StrokeColor != old.StrokeColor) { annotation.StrokeColor = StrokeColor; }
                break;
            case AnnotationKind.Arrow:
                if (StrokeColor != old.StrokeColor) { annotation.StrokeColor = StrokeColor; }
                if (ArrowBend != old.ArrowBend) { annotation.ArrowBend = ArrowBend; }
                break;
            case AnnotationKind.Text:
                if (StrokeColor != old.StrokeColor) { annotation.StrokeColor = StrokeColor; }
                // Size and weight are written together when either changes, so the text frame is
                // refreshed once for both.
                if (FontSize != old.FontSize || Bold != old.Bold)
                {
                    annotation.FontSize = FontSize * unit;
                    annotation.Bold = Bold;
                    annotation.RefreshTextFrame(keepingCenter: false);
                }
                break;
            case AnnotationKind.Blur:
                // Radius and amount are scaled by unit here, the same as in Apply.
                if (CornerRadius != old.CornerRadius)
                    annotation.CornerRadius = CornerRadius * unit;
                if (BlurStyle != old.BlurStyle) { annotation.BlurStyle = BlurStyle; }
                if (BlurAmount != old.BlurAmount) { annotation.BlurAmount = BlurAmount * unit; }
                break;
        }
    }
}
