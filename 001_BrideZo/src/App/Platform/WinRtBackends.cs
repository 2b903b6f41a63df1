/*
 * The Windows engines behind Core's text recognition and face detection: Windows.Media.Ocr and
 * Windows.Media.FaceAnalysis. Bitmaps cross over as BGRA SoftwareBitmaps, and every rectangle
 * comes back in the pixels of the bitmap that was passed in. Core calls both off the UI thread, so
 * the asynchronous WinRT calls are awaited synchronously here.
 */
using BrideZo.Core;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;

namespace BrideZo.App.Platform;

internal static class SoftwareBitmaps
{
    public static SoftwareBitmap From(SKBitmap image)
    {
        using var bgra = image.ColorType == SKColorType.Bgra8888 ? null : image.Copy(SKColorType.Bgra8888);
        var source = bgra ?? image;
        var buffer = CryptographicBuffer.CreateFromByteArray(source.Bytes);
        return SoftwareBitmap.CreateCopyFromBuffer(buffer, BitmapPixelFormat.Bgra8, source.Width, source.Height,
            BitmapAlphaMode.Premultiplied);
    }
}

/// <summary>OCR through the recognizers installed in Windows; one candidate per visual line.</summary>
public sealed class WinRtTextBackend : ITextRecognitionBackend
{
    /// <summary>Empty when no OCR language is installed, so Core raises its guidance.</summary>
    public IReadOnlyList<string> RecognizerLanguages =>
        OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();

    public IReadOnlyList<string> UserLanguages =>
        Windows.System.UserProfile.GlobalizationPreferences.Languages.ToList();

    public IReadOnlyList<TextCandidate> Read(SKBitmap image, string language)
    {
        var engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(language));
        if (engine is null) return [];
        // The engine refuses images past its limit, so a large image is read scaled down and its
        // rectangles scaled back up.
        double scale = Math.Min(1.0, OcrEngine.MaxImageDimension / (double)Math.Max(image.Width, image.Height));
        using var scaled = scale < 1
            ? image.Resize(new SKImageInfo((int)(image.Width * scale), (int)(image.Height * scale)), SKSamplingOptions.Default)
            : null;
        using var bitmap = SoftwareBitmaps.From(scaled ?? image);
        var result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        var lines = new List<TextCandidate>();
        foreach (var line in result.Lines)
        {
            var bounds = line.Words.Select(w => new RectD(w.BoundingRect.X / scale, w.BoundingRect.Y / scale,
                w.BoundingRect.Width / scale, w.BoundingRect.Height / scale)).Aggregate(RectD.Null, (a, b) => a.Union(b));
            lines.Add(new TextCandidate(TextRecognizer.JoinWords(line.Words.Select(w => w.Text)), bounds));
        }
        return lines;
    }
}

/// <summary>Face boxes from Windows' face detector; each thread keeps its own detector, so parallel tiles are safe.</summary>
public sealed class WinRtFaceBackend : IFaceDetectionBackend
{
    private static readonly ThreadLocal<Windows.Media.FaceAnalysis.FaceDetector> Detector =
        new(() => Windows.Media.FaceAnalysis.FaceDetector.CreateAsync().AsTask().GetAwaiter().GetResult());

    public IReadOnlyList<RectD> Detect(SKBitmap image)
    {
        using var bgra = SoftwareBitmaps.From(image);
        using var gray = SoftwareBitmap.Convert(bgra, BitmapPixelFormat.Gray8);
        var faces = Detector.Value!.DetectFacesAsync(gray).AsTask().GetAwaiter().GetResult();
        return faces.Select(f => new RectD(f.FaceBox.X, f.FaceBox.Y, f.FaceBox.Width, f.FaceBox.Height)).ToList();
    }
}
