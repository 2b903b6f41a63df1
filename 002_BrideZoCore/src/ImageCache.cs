/*
 * Caches one SKImage per SKBitmap, created on first request and dropped along with its bitmap.
 */
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>
/// 비트맵별 SKImage 캐시 — ConditionalWeakTable 이라 비트맵이 살아 있는 동안만 남는다.
/// </summary>
internal static class ImageCache {
    private static readonly ConditionalWeakTable<SKBitmap, SKImage> Table = new();

    /// <summary>
    /// Every call for the same bitmap returns the same stored image.
    /// </summary>
    public static SKImage Get(SKBitmap bitmap)
        => Table.GetValue(bitmap, static b => SKImage.FromBitmap(b));
}
