/*
 * Converts points between image and screen space using one scale and two origins; ToImage undoes
 * ToView.
 */
using BrideZo.Core;

namespace BrideZo.App.Editor;

// 이미지 픽셀 좌표 ↔ 화면 픽셀 좌표 단일 변환 경로.
public readonly record struct ViewTransform(
    double Scale,
    PointD Origin,        // 화면상 canvas 원점 위치
    PointD CanvasOrigin)  // 이미지 좌표계 원점
{
    /// <summary>
    /// Measures from the image origin, scales, then offsets by the screen origin; with Scale 2,
    /// Origin.X 10 and CanvasOrigin.X 0, x 5 becomes 20.
    /// </summary>
    public PointD ToView(PointD p) => new(
        Origin.X + (p.X - CanvasOrigin.X) * Scale,
        Origin.Y + (p.Y - CanvasOrigin.Y) * Scale);

    /// <summary>
    /// Undoes ToView's steps in reverse order, mapping 20 back to 5; a zero Scale gives infinite or
    /// NaN results.
    /// </summary>
    public PointD ToImage(PointD p) => new(
        (p.X - Origin.X) / Scale + CanvasOrigin.X,
        (p.Y - Origin.Y) / Scale + CanvasOrigin.Y);
}
