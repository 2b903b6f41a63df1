/*
 * Holds recognized lines, each with text and a rectangle, and derives the joined text and a count
 * of visible characters. CharacterCount sums CountCharacters per line, so line breaks are never
 * counted. IsEmpty is true when there are no lines or every line is blank.
 */
namespace BrideZo.Core;

using System.Globalization;

/// <summary>
/// One recognized visual line with its normalized rectangle.
/// </summary>
/// <param name="Text">
/// The Text value.
/// </param>
/// <param name="Rect">
/// The Rect value.
/// </param>
public sealed record RecognizedLine(string Text, RectD Rect);

/// <summary>
/// OCR result with normalized geometry.
/// </summary>
/// <param name="Lines">
/// The Lines value.
/// </param>
public sealed record RecognizedText(IReadOnlyList<RecognizedLine> Lines)
{
    /// <summary>
    /// The parameterless form starts with an empty line list, so it is empty and its count is zero.
    /// </summary>
    public RecognizedText() : this(Array.Empty<RecognizedLine>()) { }

    /// <summary>
    /// All line texts joined by newlines.
    /// </summary>
    public string Text => string.Join("\n", this.Lines.Select(line => line.Text));

    /// <summary>
    /// Text cost counts visible characters, so emoji and combining sequences count once.
    /// </summary>
    public int CharacterCount => this.Lines.Sum(
        line => CountCharacters(line.Text));

    /// <summary>
    /// Gets a value indicating whether the condition is true.
    /// </summary>
    public bool IsEmpty => this.CharacterCount == 0;

    /// <summary>
    /// Counts text elements and ignores whitespace-only elements.
    /// </summary>
    public static int CountCharacters(string text)
    {
        var count = 0;
        // Text elements are grapheme clusters: "é" written as e plus a combining accent counts 1,
        // and so does an emoji sequence joined by zero-width joiners. "a b" counts 2, because the
        // space element is whitespace.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            if (!string.IsNullOrWhiteSpace(enumerator.Current.ToString()))
            {
                count++;
            }
        }
        return count;
    }
}

/// <summary>
/// A line candidate with rectangle metadata.
/// </summary>
/// <param name="Text">
/// The Text value.
/// </param>
/// <param name="Rect">
/// The Rect value.
/// </param>
public readonly record struct TextCandidate(string Text, RectD Rect);
