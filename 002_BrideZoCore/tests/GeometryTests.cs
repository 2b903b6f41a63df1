/*
 * Checks RectD's rules for null, rounding and containment. Also checks how CaptureGeometry maps a
 * dragged selection from view points to image pixels, and how it picks the window under a point.
 */
namespace BrideZo.Core.Tests;

public class GeometryTests
{
    [Fact]
    public void Rect_rules_intersection_integral_inset_and_contains()
    {
        var a = new RectD(0, 0, 10, 10);
        Assert.True(a.Intersection(new RectD(20, 20, 5, 5)).IsNull);
        // Rectangles touching at x 10 meet in a zero-width strip, not the null rectangle.
        Assert.Equal(new RectD(10, 0, 0, 10), a.Intersection(new RectD(10, 0, 5, 10)));
        Assert.Equal(new RectD(0, 0, 15, 12), a.Union(new RectD(5, 5, 10, 7)));
        // x 1.2..3.7 rounds out to 1..4 and y 2.9..5.1 to 2..6, giving width 3 and height 4.
        Assert.Equal(new RectD(1, 2, 3, 4), new RectD(1.2, 2.9, 2.5, 2.2).Integral);
        Assert.True(RectD.Null.Integral.IsNull);
        Assert.Equal(new RectD(-2, -2, 14, 14), a.InsetBy(-2, -2));
        // Insetting 6 from each side of width 10 leaves -2, so the result is null.
        Assert.True(a.InsetBy(6, 0).IsNull);
        Assert.True(a.Contains(PointD.Zero));
        Assert.False(a.Contains(new PointD(10, 5)));
        Assert.Equal(0, new RectD(10, 10, -10, -10).MinX);
        Assert.Equal("(0, 0, 10, 10)", a.ToString());
    }

    [Fact]
    public void Capture_drag_rectangle_and_points_to_pixels_crop()
    {
        Assert.Equal(new RectD(10, 5, 20, 30), CaptureGeometry.Rect(new PointD(30, 35), new PointD(10, 5)));
        // A 100×50 view over 200×100 pixels doubles coordinates. x 10.3..30.3 becomes 20.6..60.6,
        // which rounds out to 20..61 (width 41); y 5..15 becomes 10..30.
        Assert.Equal(new RectD(20, 10, 41, 20),
            CaptureGeometry.PixelRect(new RectD(10.3, 5, 20, 10), new SizeD(100, 50), new SizeD(200, 100)));
        Assert.Null(CaptureGeometry.PixelRect(new RectD(200, 5, 20, 10), new SizeD(100, 50), new SizeD(200, 100)));
        Assert.Null(CaptureGeometry.PixelRect(new RectD(0, 0, 1, 1), new SizeD(0, 50), new SizeD(200, 100)));

        using var shot = TestImages.Checker(200, 100);
        using var crop = CaptureGeometry.Crop(shot, new RectD(10.3, 5, 20, 10), new SizeD(100, 50))!;
        Assert.Equal((41, 20), (crop.Width, crop.Height));
        // The crop starts at pixel (20,10), so its (1,0) is the shot's (21,10).
        Assert.Equal(shot.GetPixel(21, 10), crop.GetPixel(1, 0));
    }

    [Fact]
    public void Top_window_is_the_frontmost_that_holds_the_point()
    {
        WindowInfo[] windows =
        [
            new(1, new RectD(0, 0, 50, 50), "app", "front"),
            new(2, new RectD(0, 0, 200, 200), "app", "back"),
        ];
        // Both windows hold (10,10) and the first listed wins. (100,10) lies only in the larger
        // one.
        Assert.Equal("front", CaptureGeometry.TopWindow(new PointD(10, 10), windows)!.Title);
        Assert.Equal("back", CaptureGeometry.TopWindow(new PointD(100, 10), windows)!.Title);
        Assert.Null(CaptureGeometry.TopWindow(new PointD(300, 10), windows));
    }
}
