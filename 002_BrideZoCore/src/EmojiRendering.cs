/*
 * Turns emoji strings into measured glyph cells for drawing. IsEmoji decides whether a code point
 * is shown as an emoji. Clusters splits a string into text elements and reduces each one to the
 * runes that are drawn. CellFor picks a typeface from the first code point, measures the text at
 * ReferenceSize and caches the result. Both the typeface and the cell caches are process-wide and
 * keyed by their input, so repeated emoji skip the font lookup and the measurement.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using SkiaSharp;

namespace BrideZo.Core;

internal static class EmojiRendering
{
    internal readonly record struct Cell(
        string Text,
        SKTypeface Typeface,
        float CenterX,
        float CenterY,
        float Width,
        float Height);

    public const double ReferenceSize = 200;

    private const string WindowsEmojiFamily = "Segoe UI Emoji";

    /// <summary>
    /// Code points from 0x1F000 to 0x1F9FF always count. With a following VS16, any non-ASCII value
    /// also counts, as do the ASCII digits, '#' and '*'. Otherwise only the fixed list below
    /// qualifies, so plain ASCII with no VS16 is never an emoji.
    /// </summary>
    public static bool IsEmoji(int value, bool followedByVariationSelector16)
    {
        if (value is >= 0x1F000 and <= 0x1F9FF)
        {
            return true;
        }

        if (followedByVariationSelector16)
        {
            return value > 127
                   || value is (>= 0x30 and <= 0x39) or 0x23 or 0x2A;
        }

        return value is >= 0x231A and <= 0x231B
                        or >= 0x23E9 and <= 0x23EC
                        or 0x23F0 or 0x23F3
                        or 0x25FD or 0x25FE
                        or 0x2614 or 0x2615
                        or >= 0x2648 and <= 0x2653
                        or 0x267F or 0x2693 or 0x26A1
                        or 0x26AA or 0x26AB or 0x26BD or 0x26BE
                        or 0x26C4 or 0x26C5 or 0x26CE or 0x26D4
                        or 0x26EA or 0x26F2 or 0x26F3 or 0x26F5
                        or 0x26FA or 0x26FD
                        or 0x2705 or 0x270A or 0x270B or 0x2728
                        or 0x274C or 0x274E
                        or >= 0x2753 and <= 0x2755
                        or 0x2757
                        or >= 0x2795 and <= 0x2797
                        or 0x27B0 or 0x27BF
                        or 0x2B1B or 0x2B1C or 0x2B50 or 0x2B55;
    }

    /// <summary>
    /// FromFamilyName can hand back a substitute family, so the typeface is kept only if its family
    /// name really matches. Otherwise it is null.
    /// </summary>
    private static readonly Lazy<SKTypeface?> WindowsEmoji = new(() =>
    {
        var typeface = SKTypeface.FromFamilyName(WindowsEmojiFamily);
        return typeface is not null
               && string.Equals(typeface.FamilyName, WindowsEmojiFamily, StringComparison.OrdinalIgnoreCase)
               ? typeface
               : null;
    });

    private static readonly ConcurrentDictionary<int, SKTypeface> Typefaces = new();

    public static SKTypeface Typeface(int codePoint) => Typefaces.GetOrAdd(codePoint, Resolve);

    /// <summary>
    /// Prefers the Windows emoji face when it has the glyph. Otherwise it uses the font manager's
    /// match for the code point, then the Windows face even without the glyph, then the default
    /// typeface.
    /// </summary>
    private static SKTypeface Resolve(int codePoint)
    {
        var windows = WindowsEmoji.Value;
        if (windows is not null && windows.ContainsGlyph(codePoint))
        {
            return TextLayout.Canonicalize(windows);
        }

        return TextLayout.Canonicalize(
            SKFontManager.Default.MatchCharacter(null, SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright, null, codePoint)
            ?? windows
            ?? SKTypeface.Default);
    }

    public static List<Cell> Clusters(string emoji)
    {
        var cells = new List<Cell>();
        var enumerator = StringInfo.GetTextElementEnumerator(emoji);

        while (enumerator.MoveNext())
        {
            var text = new StringBuilder();
            foreach (var rune in ((string)enumerator.Current).EnumerateRunes())
            {
                var value = rune.Value;
                // In a joined sequence only the runes before the first ZWJ are kept, so the cell
                // shows just the first member.
                if (value == 0x200D) // ZWJ — later members of the sequence are not drawn.
                {
                    break;
                }

                if (value is 0xFE0E or 0xFE0F or 0x20E3)
                {
                    continue; // Variation selector / keycap — extends the pictograph.
                }

                var codePoint = rune.ToString();
                // A skin-tone modifier after a base is dropped, so base plus modifier draws as the
                // bare base. A modifier that opens the element is kept and drawn.
                if (!(value >= 0x1F3FB && value <= 0x1F3FF && text.Length > 0))
                {
                    text.Append(codePoint); // A skin tone only draws when it stands alone.
                }
            }

            if (text.Length > 0)
            {
                cells.Add(CellFor(text.ToString()));
            }
        }

        return cells;
    }

    private static readonly ConcurrentDictionary<string, Cell> Cells = new();

    /// <summary>
    /// The typeface comes from the first code point only. Bounds are measured at ReferenceSize,
    /// 200, so the centre and size are in that unit and callers scale them. GetOrAdd may run the
    /// factory more than once under contention, but only one result is stored.
    /// </summary>
    private static Cell CellFor(string text) => Cells.GetOrAdd(text, static t =>
    {
        var typeface = Typeface(char.ConvertToUtf32(t, 0));
        using var font = TextLayout.MakeFont(typeface, ReferenceSize);
        font.MeasureText(t, out var bounds);
        return new Cell(t, typeface, bounds.MidX, bounds.MidY, bounds.Width, bounds.Height);
    });

    /// <summary>Width of the emoji in cells, one per cluster, used to size stickers.</summary>
    public static double AspectRatio(string emoji)
    {
        var cells = Clusters(emoji);
        // An empty string or one with no drawable clusters gives 1 rather than 0. For example, two
        // emoji give 2.
        return cells.Count == 0 ? 1 : cells.Count;
    }
}
