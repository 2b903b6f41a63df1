/*
 * Converts a selection drawn in display points into whole image pixels and crops a bitmap with it.
 * Crop takes the image size from the bitmap, gets integer bounds clipped to the image from
 * PixelRect, then copies that subset out. Rect builds a selection from two drag corners, and
 * TopWindow picks the first window in front-to-back order whose frame holds the point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
namespace BrideZo.Core;
/// <summary>
/// 캡처의 기하 로직. 포인트 좌표계와 픽셀 좌표계의 변환.
/// </summary>
public static class CaptureGeometry {
    /// <summary>두 점을 양 끝으로 하는 정규화된 사각형.</summary>
    public static RectD Rect(PointD a, PointD b) => new(
        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
        Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>
    /// 포인트 기준 좌표의 선택 영역을 이미지의 픽셀 좌표로 변환한다.
    /// 픽셀 영역은 바깥쪽 정수 경계로 만들고 이미지 경계로 자른다. 선택이 이미지와 겹치지 않으면 null.
    /// </summary>
    public static RectD? PixelRect(RectD selection, SizeD displaySize, SizeD imageSize) {
        // A zero display size would make the scale infinite, so it yields null.
        if (displaySize.Width <= 0 || displaySize.Height <= 0) return null;
        var scaleX = imageSize.Width / displaySize.Width;
        var scaleY = imageSize.Height / displaySize.Height;
        var scaled = new RectD(
            selection.MinX * scaleX, selection.MinY * scaleY,
            selection.Width * scaleX, selection.Height * scaleY);
        // For display 100 by 50 and image 200 by 100, the scale is 2. Selection (10.3, 5, 20, 10)
        // becomes (20.6, 10, 40, 20), and flooring the start and ceiling the end gives x 20 to 61
        // and y 10 to 30, so partly covered pixels are kept.
        var minX = Math.Floor(scaled.MinX);
        var minY = Math.Floor(scaled.MinY);
        var pixel = new RectD(
            minX, minY,
            Math.Ceiling(scaled.MaxX) - minX,
            Math.Ceiling(scaled.MaxY) - minY)
            .Intersection(new RectD(PointD.Zero, imageSize));
        return pixel.IsNull || pixel.Width < 1 || pixel.Height < 1 ? null : pixel;
    }

    /// <summary>
    /// 원본 픽셀 이미지에서 포인트 기준 선택 영역을 잘라낸다.
    /// 픽셀 영역 산출은 <see cref="PixelRect"/>. 겹치지 않으면 null.
    /// </summary>
    public static SKBitmap? Crop(SKBitmap image, RectD selection, SizeD displaySize) {
        if (PixelRect(selection, displaySize, new SizeD(image.Width, image.Height)) is not { } pixel) return null;
        using var cropped = new SKBitmap();
        var subset = new SKRectI((int)pixel.MinX, (int)pixel.MinY, (int)pixel.MaxX, (int)pixel.MaxY);
        // ExtractSubset shares the source pixels and cropped is disposed on return, so Copy hands
        // back an independent bitmap.
        return image.ExtractSubset(cropped, subset) ? cropped.Copy() : null;
    }

    /// <summary>
    /// 포인트 위치에서 가장 위에 있는 창.
    /// <paramref name="windows"/>는 화면 순서(앞쪽이 먼저)여야 한다.
    /// </summary>
    public static WindowInfo? TopWindow(PointD point, IEnumerable<WindowInfo> windows) =>
        windows.FirstOrDefault(w => w.Frame.Contains(point));
}
