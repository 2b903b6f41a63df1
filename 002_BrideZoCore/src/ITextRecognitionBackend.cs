using SkiaSharp;

namespace BrideZo.Core;

/// <summary>The seam the platform's optical text recognition is called through.</summary>
public interface ITextRecognitionBackend
{
    /// <summary>The languages the OCR dependency can recognize, for the picker.</summary>
    System.Collections.Generic.IReadOnlyList<string> RecognizerLanguages { get; }

    /// <summary>The user's languages, for the picker.</summary>
    System.Collections.Generic.IReadOnlyList<string> UserLanguages { get; }

    /// <summary>
    /// Every <see cref="TextCandidate"/> recognised from <paramref name="image"/> under
    /// the toolbar's <paramref name="language"/>.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<TextCandidate> Read(SKBitmap image, string language);
}
