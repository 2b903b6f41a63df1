/*
 * Enumerations the editor works with: what an annotation draws, how a blur
 * censors, the crop and annotation handles, and the progress of a text scan.
 */
namespace BrideZo.Core;

/// <summary>What an annotation draws: primitives, then the two censoring styles.</summary>
public enum AnnotationKind
{
    Rectangle,
    Ellipse,
    Polygon,
    Arrow,
    Text,
    Blur,
    /// <summary>A sticker placed on the image.</summary>
    Sticker
}

/// <summary>How a <see cref="AnnotationKind.Blur"/> censors what is under it.</summary>
public enum BlurStyle
{
    Gaussian,
    Pixelate
}

/// <summary>
/// The eight crop handles run clockwise from the top-left corner, alternating between corners and
/// edge midpoints.
/// </summary>
public enum CropHandle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }

/// <summary>What one annotation draws its handles as.</summary>
public enum HandleKind
{
    Corner,
    Rotate,
    Point,
    Edge,
    Bend
}

/// <summary>Where a scan of the image for text stands.</summary>
public enum TextScanState
{
    Idle,
    Scanning,
    Found,
    /// <summary>
    /// Found and None are the two outcomes of a scan that has finished.
    /// </summary>
    None
}
