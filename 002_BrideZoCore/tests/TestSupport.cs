/*
 * Shared fixtures for the tests: bitmap builders, a throwaway directory, and fake text and face
 * backends that record how they were called.
 */
namespace BrideZo.Core.Tests;

static class TestImages
{
    public static SKBitmap Solid(int width, int height, SKColor color)
    {
        // A fixed Bgra8888 premultiplied layout, so every test compares pixels in the same format.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.Erase(color);
        return bitmap;
    }

    /// <summary>A one-pixel black and white checkerboard: any censor turns it grey.</summary>
    public static SKBitmap Checker(int width, int height)
    {
        var bitmap = Solid(width, height, SKColors.White);
        for (int y = 0; y < height; y++)
            for (int x = (y & 1); x < width; x += 2) bitmap.SetPixel(x, y, SKColors.Black);
        return bitmap;
    }

    /// <summary>
    /// A white image named "shot", 200×100 by default, at the given scale.
    /// </summary>
    public static LoadedImage Loaded(int width = 200, int height = 100, double scale = 1) =>
        new(Solid(width, height, SKColors.White), scale, "shot");

    public static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format)
    {
        using var data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    public static bool Differs(SKBitmap a, SKBitmap b, int x, int y) => a.GetPixel(x, y) != b.GetPixel(x, y);
}

sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own unique directory under the system temp folder; Dispose deletes
    /// it with its contents, which is why tests hold it in a using.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("bridezo-test-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

sealed class FakeTextBackend(IReadOnlyList<string> languages, IReadOnlyList<string> user,
    Func<SKBitmap, string, IReadOnlyList<TextCandidate>> read) : ITextRecognitionBackend
{
    public List<string> LanguagesRead { get; } = [];
    public IReadOnlyList<string> RecognizerLanguages => languages;
    public IReadOnlyList<string> UserLanguages => user;
    public IReadOnlyList<TextCandidate> Read(SKBitmap image, string language)
    {
        // The lock keeps concurrent Read calls from corrupting the list.
        lock (LanguagesRead) LanguagesRead.Add(language);
        return read(image, language);
    }
}

/// <summary>Reports a face wherever the bitmap holds a pure red pixel, in that bitmap's pixels.</summary>
sealed class RedFaceBackend : IFaceDetectionBackend
{
    /// <summary>
    /// A public field so that Interlocked can update it; it counts the calls, one per tile.
    /// </summary>
    public int Calls;
    public IReadOnlyList<RectD> Detect(SKBitmap image)
    {
        Interlocked.Increment(ref Calls);
        // Starting maxX at -1 marks "no red pixel found" for the check at the end.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                if (image.GetPixel(x, y) == SKColors.Red)
                {
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                }
        // Adding 1 makes the right and bottom edges exclusive, so a run of 30 red columns starting
        // at x 200 gives width 30.
        return maxX < 0 ? [] : [RectD.FromLTRB(minX, minY, maxX + 1, maxY + 1)];
    }
}
