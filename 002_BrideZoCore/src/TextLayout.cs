/*
 * Measures and draws multi-line text where each character may need a different font: the primary
 * family at a weight, a system face matched for that character, or the emoji face. Build
 * normalizes line breaks and lets SplitRuns cut each line into single-typeface runs. It then takes
 * one ascent, descent and leading per line from every face used and sums the run widths, and Draw
 * replays the resulting TextLayoutResult. Typefaces live in static concurrent caches and pass
 * through Canonicalize, so equal faces are one object and run splitting can compare them by
 * reference.
 */
namespace BrideZo.Core;

using System.Collections.Concurrent;

using SkiaSharp;

/// <summary>
/// Mixed-script layout: per-glyph Segoe UI with <see cref="SKFontManager.MatchCharacter"/>
/// fallback, emoji on the color-font route.
/// </summary>
public static class TextLayout
{
    private const string PrimaryFamily = "Segoe UI";
    internal const int BoldWeight = 700;
    internal const int RegularWeight = 400;
    private static readonly ConcurrentDictionary<int, SKTypeface> PrimaryTypefaces = new();

    /// <summary>
    /// There is one face per weight, requested at width 5 (normal) and upright. If the family
    /// lookup returns null, the default typeface stands in and is still cached under that weight.
    /// </summary>
    internal static SKTypeface PrimaryTypeface(int weight) => PrimaryTypefaces.GetOrAdd(
        weight,
        w => Canonicalize(SKTypeface.FromFamilyName(
            PrimaryFamily, new SKFontStyle(w, 5, SKFontStyleSlant.Upright)) ?? SKTypeface.Default));

    private static readonly ConcurrentDictionary<(int Code, int Weight), SKTypeface> Fallbacks =
        new();
    /// <summary>
    /// Keyed by family, weight and slant. The first face stored under a key is returned for every
    /// later face with that key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKTypeface> Canonical = new();

    /// <summary>
    /// Returns the cached typeface sharing this one's family, weight and slant.
    /// </summary>
    internal static SKTypeface Canonicalize(SKTypeface typeface) => Canonical.GetOrAdd(
        $"{typeface.FamilyName}|{typeface.FontWeight}|{typeface.FontSlant}", _ => typeface);

    /// <summary>
    /// A configured <see cref="SKFont" /> with the shared rendering policy.
    /// </summary>
    internal static SKFont MakeFont(SKTypeface typeface, double size) => new(typeface, (float)size)
    {
        Edging = SKFontEdging.Antialias,
        Subpixel = true,
        // No hinting: snapping some strokes to the pixel grid and not others skews the
        // weight of adjacent letters.
        Hinting = SKFontHinting.None,
    };

    /// <summary>
    /// Platform-native UI/document font: Segoe UI with the shared per-run fallback.
    /// </summary>
    public static SKFont Font(double size, bool bold) =>
        MakeFont(PrimaryTypeface(bold ? BoldWeight : RegularWeight), size);

    /// <summary>
    /// The frame padding for a glyph size: always 25%.
    /// </summary>
    public static double Padding(double fontSize) => fontSize * 0.25;

    /// <summary>
    /// The laid-out extent of a text at a glyph size and weight, in canvas pixels.
    /// </summary>
    public static SizeD TextSize(string text, double fontSize, bool bold)
    {
        var layout = Build(text, fontSize, bold ? BoldWeight : RegularWeight);
        // Rounds up to whole pixels, so a 40.2 by 26.6 layout reports 41 by 27.
        return new SizeD(Math.Ceiling(layout.Width), Math.Ceiling(layout.Height));
    }

    /// <summary>
    /// The frame a label draws in: its glyph bounds grown by the padding on every side.
    /// </summary>
    public static SizeD FrameSize(string text, double fontSize, bool bold)
    {
        var size = TextSize(text, fontSize, bold);
        var padding = Padding(fontSize);
        // At a 20-pixel glyph size the padding is 5, so a 41 by 27 text gives a 51 by 37 frame.
        return new SizeD(size.Width + padding * 2, size.Height + padding * 2);
    }

    /// <summary>
    /// Asks the system font manager for any face with this character at the weight, normal width
    /// and upright, using the primary face of that weight when nothing matches. Caching per code
    /// point and weight keeps repeated characters from querying again.
    /// </summary>
    private static SKTypeface FallbackTypeface(int codePoint, int weight) =>
        Fallbacks.GetOrAdd((codePoint, weight), key =>
            Canonicalize(
                SKFontManager.Default.MatchCharacter(
                    null, key.Weight, 5, SKFontStyleSlant.Upright, null, key.Code)
                ?? PrimaryTypeface(key.Weight)));

    internal static TextLayoutResult Build(string text, double fontSize, int weight)
    {
        // Empty text lays out as one space, so it still measures one line tall and one space wide.
        if (text.Length == 0)
        {
            text = " ";
        }
        var primary = PrimaryTypeface(weight);
        // CRLF and lone CR both become LF before splitting, and each tab becomes four spaces. A
        // trailing newline yields one more empty line that adds height.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Replace("\t", "    ")
            .Split('\n');
        var result = new TextLayoutResult(fontSize);
        foreach (var line in lines)
        {
            var laidOut = new TextLine();
            foreach (var run in SplitRuns(line, primary, weight))
            {
                laidOut.Runs.Add(run);
            }
            // One shared baseline per line: the largest ascent and descent over every face
            // the line uses.
            var fonts = laidOut.Runs.Count == 0
                ? new List<SKTypeface> { primary }
                : laidOut.Runs.Select(r => r.Typeface).Distinct().ToList();
            float leading = 0;
            // An empty line has no runs and takes its metrics from the primary face, so blank
            // lines keep a full line height.
            foreach (var typeface in fonts)
            {
                using var metricsFont = MakeFont(typeface, fontSize);
                metricsFont.GetFontMetrics(out var metrics);
                // Skia reports ascent as a negative offset above the baseline, hence the negation
                // to a positive distance.
                laidOut.Ascent = Math.Max(laidOut.Ascent, -metrics.Ascent);
                laidOut.Descent = Math.Max(laidOut.Descent, metrics.Descent);
                leading = Math.Max(leading, metrics.Leading);
            }
            foreach (var run in laidOut.Runs)
            {
                using var measureFont = MakeFont(run.Typeface, fontSize);
                // Each run is measured with its own face at the same size. The line width is the
                // sum of its runs, the layout width is the widest line, and the layout height is
                // the sum of line heights.
                run.Width = measureFont.MeasureText(run.Text);
                laidOut.Width += run.Width;
            }
            // Leading is the largest over the line's faces and is part of each line's height, so
            // Draw's line advance includes it too.
            laidOut.Height = laidOut.Ascent + laidOut.Descent + leading;
            result.Lines.Add(laidOut);
            result.Width = Math.Max(result.Width, laidOut.Width);
            result.Height += laidOut.Height;
        }
        return result;
    }

    /// <summary>
    /// Splits a line into runs that each share one typeface: the primary face where it has
    /// the glyph, a matched fallback otherwise, and the emoji face for emoji.
    /// </summary>
    private static IEnumerable<TextRun> SplitRuns(string line, SKTypeface primary, int weight)
    {
        // Runes are whole code points, so a surrogate pair is handled as one character.
        var runes = line.EnumerateRunes().ToList();
        TextRun? current = null;
        var builder = new System.Text.StringBuilder();
        // Flush writes the buffered characters into the run already added to result, then empties
        // the buffer.
        void Flush()
        {
            if (current is null)
            {
                return;
            }
            current.Text = builder.ToString();
            builder.Clear();
        }
        var result = new List<TextRun>();
        for (var i = 0; i < runes.Count; i++)
        {
            var code = runes[i].Value;
            if (code == 0x200D || code is 0xFE0E or 0xFE0F)
            {
                // Joiners and selectors ride along inside the emoji cluster.
                if (current is { Emoji: true })
                {
                    builder.Append(runes[i].ToString());
                }
                continue;
            }
            // LF and tab never arrive here, since Build already split on LF and expanded tabs;
            // other codes below 32 and DEL are dropped from the run text.
            if (code is < 32 or 127)
            {
                // Control characters draw nothing; no face is asked for one.
                continue;
            }
            // The lookahead sees a following U+FE0F, which then joins the run text only inside
            // an emoji run.
            var isEmoji = EmojiRendering.IsEmoji(
                code, i + 1 < runes.Count && runes[i + 1].Value == 0xFE0F);
            var typeface = isEmoji
                ? EmojiRendering.Typeface(code)
                : primary.ContainsGlyph(code) ? primary : FallbackTypeface(code, weight);
            // A new run starts whenever the face object or the emoji flag changes. If the primary
            // face lacks Hangul, "Hi 한" becomes two runs: "Hi " in the primary face and "한" in the
            // matched fallback.
            if (current is null || !ReferenceEquals(current.Typeface, typeface)
                || current.Emoji != isEmoji)
            {
                Flush();
                current = new TextRun(typeface, isEmoji);
                result.Add(current);
            }
            builder.Append(runes[i].ToString());
        }
        // The last run's text is assigned only here.
        Flush();
        return result;
    }
}

/// <summary>
/// A contiguous shaping segment that shares one typeface and rendering style.
/// </summary>
/// <param name="typeface">
/// The typeface value.
/// </param>
/// <param name="emoji">
/// The emoji value.
/// </param>
internal sealed class TextRun(SKTypeface typeface, bool emoji)
{
    /// <summary>
    /// The run's text.
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// The typeface the run draws with.
    /// </summary>
    public SKTypeface Typeface { get; } = typeface;

    /// <summary>
    /// Whether the run is drawn on the emoji route.
    /// </summary>
    public bool Emoji { get; } = emoji;

    /// <summary>
    /// The measured width of the run.
    /// </summary>
    public float Width { get; set; }
}

/// <summary>
/// One measured line of runs.
/// </summary>
internal sealed class TextLine
{
    /// <summary>
    /// The line's runs.
    /// </summary>
    public List<TextRun> Runs { get; } = [];

    /// <summary>
    /// Float width value.
    /// </summary>
    public float Width { get; set; }

    /// <summary>
    /// The Ascent value.
    /// </summary>
    public float Ascent { get; set; }

    /// <summary>
    /// The Descent value.
    /// </summary>
    public float Descent { get; set; }

    /// <summary>
    /// The Height value.
    /// </summary>
    public float Height { get; set; }
}

/// <summary>
/// Measured text, reusable for layout and drawing.
/// </summary>
/// <param name="fontSize">
/// The font size value.
/// </param>
internal sealed class TextLayoutResult(double fontSize)
{
    /// <summary>
    /// The font size the text was measured at.
    /// </summary>
    public double FontSize { get; } = fontSize;

    /// <summary>
    /// The measured lines.
    /// </summary>
    public List<TextLine> Lines { get; } = [];

    /// <summary>
    /// Width of the widest line.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Total height of all lines.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Draws the lines with their top-left corner at the given point.
    /// </summary>
    /// <param name="canvas">The Canvas parameter.</param>
    /// <param name="x">The X parameter.</param>
    /// <param name="y">The Y parameter.</param>
    /// <param name="paint">The Paint parameter.</param>
    /// <param name="skipEmoji">The SkipEmoji parameter.</param>
    public void Draw(
        SKCanvas canvas, double x, double y, SKPaint paint, bool skipEmoji = false)
    {
        float top = (float)y;
        foreach (var line in this.Lines)
        {
            float left = (float)x;
            // Each baseline sits one line ascent below the line top, using the shared maximum from
            // Build, so mixed faces line up.
            float baseline = top + line.Ascent;
            foreach (var run in line.Runs)
            {
                // Skipped emoji runs still advance left by their measured width, leaving their
                // space empty so later runs keep their positions.
                if (!skipEmoji || !run.Emoji)
                {
                    // A new font is made per run and call with the same settings that measured the
                    // width, and it is disposed after drawing.
                    using var font = TextLayout.MakeFont(run.Typeface, this.FontSize);
                    canvas.DrawText(
                        run.Text, left, baseline,
                        SKTextAlign.Left, font, paint);
                }
                left += run.Width;
            }
            // Advances by the full line height, leading included, matching how Build summed the
            // layout height.
            top += line.Height;
        }
    }
}

/// <summary>
/// The placeholder a fresh region shows while it reads text.
/// </summary>
public static class TextPlaceholder
{
    /// <summary>
    /// The region's language sample: Hangul for a Korean input source, otherwise a plain A.
    /// </summary>
    public static string Sample(string? inputSourceId)
    {
        // Null becomes empty and matching ignores case, so "ko-KR" or an id containing "Korean"
        // gives 가, while "kor" or "en-US" gives A.
        var id = (inputSourceId ?? "").ToLowerInvariant();
        return id.Contains("korean") || id.Contains("hangul") || id is "ko" || id.StartsWith("ko-")
            ? "가"
            : "A";
    }
}
