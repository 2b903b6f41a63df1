/*
 * Reads text from a bitmap through a pluggable backend. Recognize cuts the optional region down to
 * the image and crops it, then picks the recognisers to run with PrimaryLanguages. It runs each
 * one through Read and folds the results together with Merge, where Plausibility scores decide
 * between overlapping readings. Ordered then sorts the readings into reading order, and their
 * boxes are shifted back into full-image coordinates. JoinWords and its helpers stand apart from
 * that path: they glue words with spaces except between CJK characters.
 */
using System.Text;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>
/// Thrown only when the backend reports no recogniser languages at all, so callers can tell
/// "nothing installed" apart from "no text found".
/// </summary>
public sealed class TextRecognizerUnavailableException : Exception
{
    public TextRecognizerUnavailableException()
        : base(Loc.L("이 PC에는 글자 인식에 쓸 수 있는 언어가 없습니다. Windows 설정 > 시간 및 언어 > 언어에서 언어를 추가해 주세요."))
    {
    }
}

/// <summary>Recognizes text in a bitmap with whatever recogniser the caller plugs in.</summary>
public static class TextRecognizer
{
    public static RecognizedText Recognize(
        SKBitmap image,
        ITextRecognitionBackend backend,
        RectD? region = null,
        IReadOnlyList<string>? preferredLanguages = null)
    {
        var full = new RectD(0, 0, image.Width, image.Height);
        var area = full;
        if (region is { } given)
        {
            // A region lying wholly outside the image, or with a side under one pixel after
            // cutting, gives an empty result rather than an error.
            area = given.Integral.Intersection(full);
            if (area.IsNull || area.Width < 1 || area.Height < 1)
            {
                return new RecognizedText();
            }
        }

        var supported = backend.RecognizerLanguages;
        if (supported.Count == 0)
        {
            // This check runs before any engine, so the fallbacks below can index supported[0]
            // without going out of range.
            throw new TextRecognizerUnavailableException();
        }
        // A caller's language list replaces the backend's user languages. If nothing matches,
        // English is used, or else the first supported recogniser, so at least one engine always
        // runs.
        var wanted = PrimaryLanguages(preferredLanguages ?? backend.UserLanguages, supported);
        if (wanted.Count == 0)
        {
            var english = supported.FirstOrDefault(id => LanguageCode(id) == "en");
            wanted.Add(english ?? supported[0]);
        }

        // A copy is made only for a real sub-region and is disposed at the end of the method; a
        // full-image request reads the caller's bitmap directly.
        using var cropped = area != full ? Crop(image, area) : null;
        var source = cropped ?? image;

        var merged = new List<Candidate>();
        foreach (var language in wanted)
        {
            // The order matters: readings from earlier languages keep their place unless a later
            // reading beats them by Merge's margin.
            merged = Merge(merged, Read(backend, source, language));
        }

        // The boxes are relative to the crop, so they are shifted by its origin. For example, a
        // region at (100, 50) with a word at (10, 5) in the crop gives a word at (110, 55).
        var lines = Ordered(merged)
            .Select(c => new RecognizedLine(c.Text, c.Rect.OffsetBy(area.MinX, area.MinY)))
            .ToList();
        return new RecognizedText(lines);
    }

    /// <summary>
    /// Runs the engine for one language and drops blank readings and
    /// readings whose box is empty.
    /// </summary>
    private static List<Candidate> Read(ITextRecognitionBackend backend, SKBitmap image, string language)
    {
        var result = new List<Candidate>();
        foreach (var candidate in backend.Read(image, language))
        {
            var text = candidate.Text.Trim();
            // Text is trimmed before the blank check, so whitespace-only readings are dropped, and
            // the stored text and its score both use the trimmed form.
            if (text.Length == 0 || candidate.Rect is { IsEmpty: true })
            {
                continue;
            }
            result.Add(new Candidate(text, candidate.Rect, Plausibility(text)));
        }
        return result;
    }

    private static SKBitmap Crop(SKBitmap image, RectD area)
    {
        var left = (int)area.MinX;
        var top = (int)area.MinY;
        // The size comes from truncated edges. For example, an area from (10, 20) to (110, 70)
        // gives a 100×50 bitmap, and drawing at (-10, -20) moves that area to the origin.
        var bitmap = new SKBitmap((int)area.MaxX - left, (int)area.MaxY - top, image.ColorType, image.AlphaType);
        using var canvas = new SKCanvas(bitmap);
        canvas.DrawBitmap(image, -left, -top);
        return bitmap;
    }

    // --- Language handling ---------------------------------------------

    /// <summary>
    /// Picks the recognisers to run from the user's language preferences:
    /// every recogniser of each preferred language, those matching a
    /// requested script first, at most two of them, plus English when
    /// none of those is English.
    /// </summary>
    internal static List<string> PrimaryLanguages(IReadOnlyList<string> preferred, IReadOnlyList<string> supported)
    {
        var chosen = new List<string>();
        foreach (var raw in preferred)
        {
            // Splitting on both separators turns "zh-Hant-TW" or "zh_Hant" into code "zh". The
            // script is the first later part of four characters that starts with a letter, here
            // "Hant".
            var parts = raw.Split('-', '_');
            var code = parts[0].ToLowerInvariant();
            if (code.Length == 0)
            {
                continue;
            }

            var sameLanguage = supported.Where(id => LanguageCode(id) == code).ToList();
            var script = parts.Skip(1).FirstOrDefault(p => p.Length == 4 && char.IsLetter(p[0]));
            if (script != null)
            {
                var matching = sameLanguage
                    .Where(id => id.Contains(script, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Recognisers matching the script come first. They also reappear in the
                // concatenated tail, and the Contains check below drops those repeats.
                sameLanguage = matching.Concat(sameLanguage).ToList();
            }

            foreach (var id in sameLanguage)
            {
                if (!chosen.Contains(id))
                {
                    chosen.Add(id);
                }
            }
        }

        // At most two engines.
        var primary = chosen.Take(2).ToList();
        // English is appended after the two-engine cut, so up to three run. For example, preferred
        // ["ko-KR", "ja"] with supported ["ko", "ja", "en-US"] gives [ko, ja, en-US].
        if (!primary.Any(id => LanguageCode(id) == "en"))
        {
            // Software, numbers and logos are Latin text in every locale.
            var english = supported.FirstOrDefault(id => LanguageCode(id) == "en");
            if (english != null)
            {
                primary.Add(english);
            }
        }
        return primary;
    }

    /// <summary>
    /// This takes the lowercased part before the first '-' or '_', so "EN-us" and "en_GB" both give
    /// "en".
    /// </summary>
    private static string LanguageCode(string tag) => tag.Split('-', '_')[0].ToLowerInvariant();

    /// <summary>
    /// Adds the second engine's reading of snipped text. The first one's
    /// boxes are kept except where the two readings disagree about the
    /// same words, in which case the more plausible reading wins by a
    /// margin. Readings that overlap none of the first are added.
    /// </summary>
    internal static List<Candidate> Merge(List<Candidate> primary, List<Candidate> other)
    {
        // The result is a copy, so the caller's list is not changed. Candidates added during the
        // loop are also matched against later ones from the same engine.
        var merged = new List<Candidate>(primary);
        foreach (var candidate in other)
        {
            var overlapping = merged.FindIndex(existing => Overlaps(existing.Rect, candidate.Rect));
            if (overlapping < 0)
            {
                merged.Add(candidate);
            }
            else if (candidate.Confidence > merged[overlapping].Confidence + 0.05)
            {
                // Only the first overlapping entry is tested, and it is replaced only when the new
                // score is more than 0.05 higher. Against 0.80, a score of 0.84 loses and 0.86
                // wins.
                merged[overlapping] = candidate;
            }
        }
        return merged;
    }

    internal static bool Overlaps(RectD a, RectD b)
    {
        var shared = a.Intersection(b);
        if (shared.IsNull)
        {
            return false;
        }
        // Two boxes overlap when the shared area exceeds half the smaller box. For example, 10×10
        // and 100×10 boxes sharing a 6×10 strip share 60, which is more than 50, so they overlap.
        var smaller = Math.Min(a.Width * a.Height, b.Width * b.Height);
        return shared.Width * shared.Height > 0.5 * smaller;
    }

    /// <summary>
    /// Reading order for copied text: top to bottom, and left to right
    /// within a line. A word joins the current line when its middle lies
    /// within the height of that line's first word.
    /// </summary>
    internal static List<Candidate> Ordered(IEnumerable<Candidate> candidates)
    {
        var rows = new List<List<Candidate>>();
        foreach (var candidate in candidates.OrderBy(c => c.Rect.MinY))
        {
            // The test compares against the row's first word only, with strict bounds. If that
            // word spans y 10–30, a word spanning 12–34 (middle 23) joins the row, and a word
            // spanning 28–48 (middle 38) starts a new row.
            if (rows.Count > 0 && candidate.Rect.MidY < rows[^1][0].Rect.MaxY && candidate.Rect.MidY > rows[^1][0].Rect.MinY)
            {
                rows[^1].Add(candidate);
            }
            else
            {
                rows.Add([candidate]);
            }
        }
        // Rows stay in top-to-bottom order from the sort above; only the words within each row are
        // reordered by their left edge.
        return rows.SelectMany(row => row.OrderBy(c => c.Rect.MinX)).ToList();
    }

    /// <summary>
    /// Rough confidence that a reading is real text rather than a burst
    /// of noise: fraction of characters that are letters, digits or
    /// punctuation. Noise scatters odd symbols and unassigned codepoints.
    /// </summary>
    internal static double Plausibility(string text)
    {
        // Whitespace counts toward neither total, so an empty or all-whitespace string scores 0.
        int total = 0, ordinary = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                continue;
            }
            total++;
            if (Rune.IsLetterOrDigit(rune) || Rune.IsPunctuation(rune))
            {
                ordinary++;
            }
        }
        // Symbols count against a reading. For example, "ab€€" has 2 ordinary characters out of 4,
        // giving 0.5.
        return total == 0 ? 0 : (double)ordinary / total;
    }

    /// <summary>
    /// Joins words, spacing them the way the language is spaced: between
    /// words, but not between the characters of CJK text, where a space
    /// would be noise the receiving document keeps.
    /// </summary>
    public static string JoinWords(IEnumerable<string> words)
    {
        var builder = new StringBuilder();
        foreach (var word in words)
        {
            if (word.Length == 0)
            {
                continue;
            }
            // No space is added only when both the end of the text so far and the start of the
            // next word fall in the unspaced ranges. "漢" followed by "字" stays joined, while "漢"
            // followed by "ab" gets a space.
            if (builder.Length > 0 && !(IsUnspaced(LastRune(builder.ToString())) && IsUnspaced(Rune.GetRuneAt(word, 0))))
            {
                builder.Append(' ');
            }
            builder.Append(word);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The last character of an already-built string, as a full Unicode
    /// code point. An astral character (an emoji, a rare ideograph) is
    /// stored as two UTF-16 surrogate units, and reading only the last
    /// unit would look up its low surrogate alone and misclassify it.
    /// </summary>
    private static Rune LastRune(string text)
    {
        if (text.Length >= 2 && char.IsLowSurrogate(text[^1]) && char.IsHighSurrogate(text[^2]))
        {
            return Rune.GetRuneAt(text, text.Length - 2);
        }
        return Rune.GetRuneAt(text, text.Length - 1);
    }

    private static bool IsUnspaced(Rune rune)
    {
        var scalar = rune.Value;
        // The last range lies above U+FFFF, so this test relies on LastRune and Rune.GetRuneAt
        // returning whole code points.
        return scalar is >= 0x3000 and <= 0x30FF or >= 0x31F0 and <= 0x31FF or >= 0x3400 and <= 0x4DBF
            or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0xFF00 and <= 0xFFEF or >= 0x20000 and <= 0x2FA1F;
    }

    /// <summary>
    /// Confidence holds the Plausibility score, from 0 to 1, which Merge compares.
    /// </summary>
    internal readonly record struct Candidate(string Text, RectD Rect, double Confidence);
}
