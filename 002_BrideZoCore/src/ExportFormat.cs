/*
 * Selects PNG or JPEG for saving, with a fixed JPEG quality of 0.92 unless one is given.
 */
namespace BrideZo.Core;

public readonly record struct ExportFormat(bool IsJpeg, double JpegQuality)
{
    public static ExportFormat Png => new(false, 0);
    public static ExportFormat Jpeg => new(true, 0.92);
    public static ExportFormat JpegWithQuality(double quality) => new(true, quality);

    public static ExportFormat ForExtension(string extension)
    {
        // Matching ignores case and leading dots, so "JPG" and ".jpeg" both choose JPEG, and an
        // empty extension chooses PNG.
        if (extension.TrimStart('.').ToLowerInvariant() is "jpg" or "jpeg") return Jpeg;
        return Png; // Unknown extensions fall back to PNG.
    }

    public string Extension => IsJpeg ? "jpg" : "png";
}
