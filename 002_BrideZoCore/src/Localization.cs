/*
 * Chooses the interface language and translates strings with it. AppLanguage is a small value type
 * over a language code with a fixed list. Resolve turns the "system" setting into a supported
 * language by matching the leading part of the OS culture names, falling back to English.
 * Loc.Initialize stores that language and loads its .strings table from an embedded resource,
 * parsed by ParseStrings. L then looks up keys and fills numbered or sequential placeholders
 * through Format. The table is replaced as a whole, so Initialize should run before the first L
 * call, or keys come back untranslated.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace BrideZo.Core;

/// <summary>
/// 지원 언어 목록이다. 새 언어는 항목 하나를 더해 들어오도록 한 곳에 모았다.
/// <see cref="System"/> 은 지원 목록이 아니라 설정값이다.
/// </summary>
public readonly struct AppLanguage : IEquatable<AppLanguage> {
    /// <summary>
    /// A settings value only. Resolve replaces it, so it never reaches Loc.Current.
    /// </summary>
    public static readonly AppLanguage System = new("system");
    public static readonly AppLanguage En = new("en");
    public static readonly AppLanguage Ko = new("ko");
    public static readonly AppLanguage ZhHans = new("zh-Hans");

    public static readonly AppLanguage Ja = new("ja");
    public static readonly AppLanguage Vi = new("vi");
    public static readonly AppLanguage Th = new("th");
    public static readonly AppLanguage Es = new("es");
    public static readonly AppLanguage Fr = new("fr");
    public static readonly AppLanguage It = new("it");

    /// <summary>
    /// Supported sets the order in which Match tries codes. All adds System for the settings list.
    /// A new language needs a field, an entry in both arrays, and a NativeName case.
    /// </summary>
    public static IReadOnlyList<AppLanguage> Supported { get; } = new[] { En, Ko, ZhHans, Ja, Vi, Th, Es, Fr, It };
    public static IReadOnlyList<AppLanguage> All { get; } = new[] { System, En, Ko, ZhHans, Ja, Vi, Th, Es, Fr, It };

    /// <summary>
    /// default(AppLanguage) has a null code, so it reads as "system" and equals System.
    /// </summary>
    private readonly string? code;
    private AppLanguage(string code) => this.code = code;
    public string Code => code ?? "system";
    public bool IsSystem => Code == "system";

    /// <summary>설정 화면의 언어 항목은 자기언어로 보인다.</summary>
    public string? NativeName => Code switch {
        "en" => "English",
        "ko" => "한국어",
        "zh-Hans" => "简体中文",
        "ja" => "日本語",
        "vi" => "Tiếng Việt",
        "th" => "ไทย",
        "es" => "Español",
        "fr" => "Français",
        "it" => "Italiano",
        _ => null,
    };

    /// <summary>
    /// The comparison is exact and case-sensitive over All, so "system" is accepted while "EN" or
    /// an unknown code gives null.
    /// </summary>
    public static AppLanguage? FromCode(string? code) {
        if (code is null) return null;
        foreach (var language in All) if (language.Code == code) return language;
        return null;
    }

    /// <summary>
    /// "system" 이면 실제 OS 언어로 풀어 번역표를 고를 키로 쓴다.
    /// </summary>
    public AppLanguage Resolve() => IsSystem ? ResolvedSystem() : this;

    /// <summary>
    /// OS 언어 목록에서 첫 일치를 고른다 — 위에서부터 언어 코드의 첫 부분을 지원 언어와 맞춘다.
    /// 하나도 안 맞으면 영어로 둔다.
    /// </summary>
    public static AppLanguage ResolvedSystem(IEnumerable<string>? preferences = null) {
        // The first preference that matches wins. For example, ["fr-CA", "en-US"] gives Fr, and a
        // list with no supported language gives En.
        foreach (var preference in preferences ?? SystemPreferences()) {
            var match = Match(preference);
            if (match is { } value) return value;
        }
        return En;
    }

    // 현재 UI 문화권 다음에 설치된 UI 문화권을 본다.
    private static IEnumerable<string> SystemPreferences()
        => new[] { CultureInfo.CurrentUICulture.Name, CultureInfo.InstalledUICulture.Name };

    private static AppLanguage? Match(string? preference) {
        if (string.IsNullOrWhiteSpace(preference)) return null;
        // For example, "zh_TW" becomes "zh-TW", then "zh", which selects ZhHans. "pt-BR" becomes
        // "pt", which matches nothing.
        var head = preference.Trim().Replace('_', '-').Split('-')[0];
        // 중국어는 모두 zh-Hans 로 고른다 — zh-Hant 는 따로 두지 않는다.
        if (head.Equals("zh", StringComparison.OrdinalIgnoreCase)) return ZhHans;
        // The head never contains '-', so "zh-Hans" can only be reached by the zh rule above. The
        // match ignores case, so "EN" finds En.
        foreach (var language in Supported)
            if (language.Code.Equals(head, StringComparison.OrdinalIgnoreCase)) return language;
        return null;
    }

    public bool Equals(AppLanguage other) => Code == other.Code;
    public override bool Equals(object? obj) => obj is AppLanguage other && Equals(other);
    /// <summary>
    /// The hash is derived from Code, just as equality is, so a default value hashes like System.
    /// </summary>
    public override int GetHashCode() => Code.GetHashCode();
    public override string ToString() => Code;
    public static bool operator ==(AppLanguage left, AppLanguage right) => left.Equals(right);
    public static bool operator !=(AppLanguage left, AppLanguage right) => !left.Equals(right);
}

/// <summary>
/// 런타임 문자열 번역.
/// </summary>
public static class Loc {
    /// <summary>
    /// 표시 언어. <see cref="Initialize"/> 전에는 한국어다.
    /// </summary>
    public static AppLanguage Current { get; private set; } = AppLanguage.Ko;

    // Initialize 가 표를 통째로 갈아 끼우고, 읽는 쪽은 잠금 없이 읽는다.
    private static volatile IReadOnlyDictionary<string, string> table = new Dictionary<string, string>();

    /// <summary>
    /// 표시 언어를 정하고 그 번역표를 읽는다 — 기동 초기에 한 번 부른다.
    /// </summary>
    public static void Initialize(AppLanguage language) {
        // The stored language is always resolved, so Current is never System after this call.
        var resolved = language.Resolve();
        Current = resolved;
        // The resource name comes from the code, for example Localizations.ko.strings.
        table = LoadTable(resolved.Code);
    }

    /// <summary>
    /// 번역한다. 번역되지 않은 키는 키 자체를 돌려줘 문장이 비지 않도록 한다.
    /// 서식 지시 <c>%1$@ · %2$d</c> 가 있으면 인수를 채운다 — 인수가 없으면 템플릿 그대로.
    /// </summary>
    public static string L(string key, params object[] args)
        => Format(table.TryGetValue(key, out var value) ? value : key, args);

    /// <summary>내장 리소스에서 번역표를 읽는다 — 없거나 읽지 못하면 빈 표다.</summary>
    internal static IReadOnlyDictionary<string, string> LoadTable(string code) {
        try {
            // A missing resource gives an empty table, so L then returns every key unchanged.
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Localizations.{code}.strings");
            if (stream is null) return new Dictionary<string, string>();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return ParseStrings(reader.ReadToEnd());
        } catch (Exception) {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// .strings 파서다. <c>"키" = "값";</c> 항목과 <c>/* */ · //</c> 주석, <c>\n \t \r \uXXXX</c> 이스케이프를 받는다.
    /// 문법에 어긋나면 <see cref="FormatException"/> 을 던진다.
    /// </summary>
    internal static Dictionary<string, string> ParseStrings(string text) {
        // Keys are compared ordinally, so case and accents must match exactly.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        int i = 0;
        while (true) {
            SkipTrivia(text, ref i);
            if (i >= text.Length) break;
            string key = ReadQuoted(text, ref i);
            SkipTrivia(text, ref i);
            Expect(text, ref i, '=');
            SkipTrivia(text, ref i);
            string value = ReadQuoted(text, ref i);
            SkipTrivia(text, ref i);
            Expect(text, ref i, ';');
            // Duplicate keys overwrite, so the last entry in the file takes effect.
            map[key] = value; // 같은 키는 아래 항목이 이긴다
        }
        return map;
    }

    private static void SkipTrivia(string text, ref int i) {
        while (i < text.Length) {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c == '\uFEFF') { i++; continue; } // BOM 은 공백
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*') {  // /* … */ (중첩 없음)
                int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (close < 0) throw Error(text, i, "닫히지 않은 주석");
                i = close + 2;
                continue;
            }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/') { // // … 줄끝까지
                // The newline is consumed too. A final comment with no newline runs to the end of
                // the text.
                int eol = text.IndexOf('\n', i);
                i = eol < 0 ? text.Length : eol + 1;
                continue;
            }
            break;
        }
    }

    private static void Expect(string text, ref int i, char expected) {
        // Running past the end and a wrong character both throw, with the line number from Error.
        if (i >= text.Length || text[i] != expected) throw Error(text, i, $"'{expected}' 가 필요합니다");
        i++;
    }

    private static string ReadQuoted(string text, ref int i) {
        Expect(text, ref i, '"');
        var sb = new StringBuilder();
        while (true) {
            if (i >= text.Length) throw Error(text, i, "닫히지 않은 따옴표");
            // A raw newline inside quotes is kept, so values may span lines.
            char c = text[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= text.Length) throw Error(text, i, "끝난 이스케이프");
            char e = text[i++];
            switch (e) {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case 'U': case 'u':
                    if (i + 4 > text.Length || !int.TryParse(text.AsSpan(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        throw Error(text, i, "잘못된 \\U 이스케이프");
                    // 16진 4자리를 UTF-16 코드 단위 하나로 그대로 붙인다
                    sb.Append((char)code); i += 4;
                    break;
                // This covers \" and \\ and also keeps any other escaped character as itself.
                default: sb.Append(e); break; // \" → " · \\ → \ · 그 밖은 글자 그대로
            }
        }
    }

    private static FormatException Error(string text, int index, string message) {
        // The line number is 1 plus the count of newlines before the index.
        int line = 1;
        for (int k = 0; k < Math.Min(index, text.Length); k++)
            if (text[k] == '\n') line++;
        return new FormatException($"{line}번째 줄: {message}");
    }

    /// <summary>
    /// Foundation 식 서식 지시(<c>%@ · %d · %1$@</c> …)를 인수로 채운다. <c>%%</c> 는 <c>%</c> 가 된다.
    /// 인수가 없거나 서식 지시가 없으면 템플릿을 그대로 돌려주고, 범위 밖 인수의 지시는 그대로 둔다.
    /// </summary>
    internal static string Format(string template, params object[] args) {
        // With no arguments even "%%" is returned unchanged, so templates render differently with
        // and without arguments.
        if (args.Length == 0 || template.IndexOf('%') < 0) return template;
        var builder = new StringBuilder(template.Length + 16);
        int next = 0;
        for (int i = 0; i < template.Length; i++) {
            char c = template[i];
            if (c != '%') { builder.Append(c); continue; }
            if (i + 1 < template.Length && template[i + 1] == '%') { builder.Append('%'); i++; continue; }
            // A '%' that starts no recognised directive is copied as a single character.
            if (!TryParsePlaceholder(template, i, out int length, out int? position)) { builder.Append(c); continue; }
            // A positional directive does not advance the sequential counter. For example, "%2$@
            // of %@" with ["a","b"] gives "b of a".
            int index = position ?? next++;
            // A directive whose index is out of range is copied verbatim, so a missing argument
            // stays visible in the text.
            if (index >= 0 && index < args.Length) builder.Append(ToText(args[index]));
            else builder.Append(template, i, length);
            // The loop adds one more, so i lands just past the directive.
            i += length - 1;
        }
        return builder.ToString();
    }
    /// <summary>
    /// Repeated positions each count. For example, "%1$@ %1$@" gives 2, and "%%" gives 0.
    /// </summary>
    internal static int CountPlaceholders(string template) {
        int count = 0;
        for (int i = 0; i < template.Length; i++) {
            if (template[i] != '%') continue;
            if (i + 1 < template.Length && template[i + 1] == '%') { i++; continue; }
            if (!TryParsePlaceholder(template, i, out int length, out _)) continue;
            count++; i += length - 1;
        }
        return count;
    }

    // '%[n$][h|l]d|i|u|s|f|@' — 알아보지 못하면 false.
    private static bool TryParsePlaceholder(string text, int start, out int length, out int? position) {
        length = 0; position = null;
        int i = start + 1;
        int digits = i;
        while (digits < text.Length && text[digits] is >= '0' and <= '9') digits++;
        // Position n maps to argument n−1. "%0$d" is rejected because n must be at least 1, and
        // "%5d" fails because width is not supported.
        if (digits > i && digits < text.Length && text[digits] == '$'
            && int.TryParse(text.AsSpan(i, digits - i), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1) {
            position = n - 1; i = digits + 1;
        }
        while (i < text.Length && text[i] is 'h' or 'l') i++; // 길이 변형(Foundation 은 %lld · %hu… 를 쓴다)
        // Any failure leaves position null and length 0.
        if (i >= text.Length || "diusf@".IndexOf(text[i]) < 0) { position = null; return false; }
        // For example, "%1$@" yields length 4 and position 0.
        length = i + 1 - start; return true;
    }

    // 인수 문자열화는 문화권 불변이다.
    private static string ToText(object? arg) => arg switch {
        null => "",
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => arg.ToString() ?? "",
    };
}
