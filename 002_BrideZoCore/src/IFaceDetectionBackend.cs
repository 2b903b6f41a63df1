using System.Diagnostics.CodeAnalysis;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>The seam the platform's face detection is called through.</summary>
public interface IFaceDetectionBackend
{
    /// <summary>
    /// Every face's bounds found in <paramref name="image"/>, as a <see cref="RectD"/>.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<RectD> Detect(SKBitmap image);
}
