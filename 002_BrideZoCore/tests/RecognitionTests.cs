/*
 * Drives TextRecognizer and FaceDetector through fake backends. This tests language choice,
 * merging, ordering, crop-to-image coordinate mapping, face tiling and error propagation without a
 * real engine. It also checks EditorDocument's background text scan.
 */
namespace BrideZo.Core.Tests;

public class RecognitionTests
{
    [Fact]
    public void Recognize_reads_the_preferred_languages_merges_and_orders_lines()
    {
        using var image = TestImages.Solid(300, 200, SKColors.White);
        // Supported languages are en-US, ko and ja, and the user prefers ko-KR. "World" and
        // "Wor1d" lie at nearly the same rect, and the test expects them to merge. The blank
        // candidate is dropped and " Hello " is trimmed, leaving three lines ordered top to
        // bottom: y 10, then about 60, then 120.
        var backend = new FakeTextBackend(["en-US", "ko", "ja"], ["ko-KR"], (_, language) => language switch
        {
            "ko" => [new("안녕", new RectD(10, 120, 60, 20)), new("Wor1d", new RectD(10, 60, 80, 20))],
            _ => [new("World", new RectD(11, 61, 80, 20)), new(" Hello ", new RectD(10, 10, 80, 20)), new("  ", new RectD(0, 0, 5, 5))],
        });

        var text = TextRecognizer.Recognize(image, backend);

        // Sorting makes the check independent of the order in which reads ran; ja is never read.
        Assert.Equal(["en-US", "ko"], backend.LanguagesRead.Order().ToArray());
        Assert.Equal(3, text.Lines.Count);
        Assert.Equal("Hello", text.Lines[0].Text);
        Assert.Equal("안녕", text.Lines[2].Text);
    }

    [Fact]
    public void A_region_reads_a_crop_and_gives_image_pixels()
    {
        using var image = TestImages.Solid(300, 200, SKColors.White);
        SKBitmap? seen = null;
        var backend = new FakeTextBackend(["en-US"], ["en"], (bitmap, _) =>
        {
            seen = bitmap.Copy();
            return [new("x", new RectD(2, 3, 10, 10))];
        });

        // The region from x 100.5 to 150.5 covers pixel columns 100 to 150, so the crop is 51
        // wide. The line at (2, 3) in the crop shifts by (100, 50) to (102, 53).
        var text = TextRecognizer.Recognize(image, backend, new RectD(100.5, 50, 50, 40));
        Assert.Equal((51, 40), (seen!.Width, seen.Height));
        Assert.Equal(new RectD(102, 53, 10, 10), text.Lines.Single().Rect);
        // A region wholly outside the image gives an empty result and not an error.
        Assert.True(TextRecognizer.Recognize(image, backend, new RectD(500, 500, 10, 10)).IsEmpty);
    }

    [Fact]
    public void No_recognizer_language_raises_the_unavailable_error()
    {
        using var image = TestImages.Solid(10, 10, SKColors.White);
        // A backend with no recognizer language must raise the unavailable exception.
        var backend = new FakeTextBackend([], ["en"], (_, _) => []);
        Assert.Throws<TextRecognizerUnavailableException>(() => TextRecognizer.Recognize(image, backend));
    }

    [Fact]
    public void Join_words_puts_no_space_between_cjk_characters()
    {
        // Single Han characters join with no space, but Hangul words and Latin words are spaced,
        // and the empty word adds no extra space.
        Assert.Equal("漢字 world", TextRecognizer.JoinWords(["漢", "字", "world"]));
        Assert.Equal("안녕 하세요", TextRecognizer.JoinWords(["안녕", "", "하세요"]));
        Assert.Equal("Hello world", TextRecognizer.JoinWords(["Hello", "world"]));
    }

    [Fact]
    public void Document_scan_reports_found_characters_and_none_without_recognizer()
    {
        var doc = new EditorDocument(TestImages.Loaded());
        var backend = new FakeTextBackend(["en"], ["en"], (_, _) => [new("abc de", new RectD(1, 1, 50, 10))]);
        doc.ScanText(backend);
        // ScanText finishes in the background, so the test polls for up to 5 s. "abc de" holds 5
        // non-space characters.
        SpinWait.SpinUntil(() => doc.TextScan.State is TextScanState.Found or TextScanState.None, 5000);
        Assert.Equal(TextScan.Found(5), doc.TextScan);

        var other = new EditorDocument(TestImages.Loaded());
        // With no recognizer language, the scan ends in None instead of throwing.
        other.ScanText(new FakeTextBackend([], [], (_, _) => []));
        SpinWait.SpinUntil(() => other.TextScan.State is TextScanState.None, 5000);
        Assert.Equal(TextScanState.None, other.TextScan.State);
    }

    [Fact]
    public void Faces_found_in_tiles_are_shifted_to_image_pixels_and_merged()
    {
        using var image = TestImages.Solid(400, 300, SKColors.White);
        using (var canvas = new SKCanvas(image))
            canvas.DrawRect(200, 100, 30, 40, new SKPaint { Color = SKColors.Red });
        var backend = new RedFaceBackend();

        // RedFaceBackend reports the red box in each tile's own pixels. The detector must add the
        // tile offset, and it must merge copies from several tiles into one rect; the quick mode
        // must still find it once.
        var faces = FaceDetector.DetectFaces(image, backend);

        Assert.True(backend.Calls > 1);
        Assert.Equal(new RectD(200, 100, 30, 40), Assert.Single(faces));
        Assert.Single(FaceDetector.DetectFaces(image, backend, thorough: false));
    }

    /// <summary>
    /// Throws for any bitmap narrower than the 400-pixel image, so every smaller tile fails, while
    /// a full-width pass returns nothing.
    /// </summary>
    sealed class FailingBackend : IFaceDetectionBackend
    {
        public IReadOnlyList<RectD> Detect(SKBitmap image) =>
            image.Width < 400 ? throw new InvalidOperationException("tile failed") : [];
    }

    [Fact]
    public void A_failing_tile_rethrows_after_the_pass()
    {
        using var image = TestImages.Solid(400, 300, SKColors.White);
        Assert.Equal("tile failed", Assert.Throws<InvalidOperationException>(
            () => FaceDetector.DetectFaces(image, new FailingBackend())).Message);
    }
}
