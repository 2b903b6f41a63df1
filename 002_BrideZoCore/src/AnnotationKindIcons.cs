namespace BrideZo.Core;

/// <summary>The toolbar icon that represents what each annotation kind draws.</summary>
public static class AnnotationKindIcons
{
    /// <summary>The name of the icon asset for this kind.</summary>
    public static string IconName(this AnnotationKind kind) => kind switch
    {
        AnnotationKind.Rectangle => "rect",
        AnnotationKind.Ellipse => "ellipse",
        AnnotationKind.Polygon => "polygon",
        AnnotationKind.Arrow => "arrow",
        AnnotationKind.Text => "type",
        AnnotationKind.Blur => "drop",
        _ => "smile",
    };
}
