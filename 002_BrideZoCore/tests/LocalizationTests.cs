/*
 * Covers Loc's parser for .strings text, its printf-style formatter, language resolution from
 * system preferences, the shipped translation tables, and switching the active language. The "Loc"
 * collection makes xUnit run these tests one after another and not in parallel with other tests in
 * that collection, because Initialize changes process-wide state.
 */
namespace BrideZo.Core.Tests;

[Collection("Loc")]
public class LocalizationTests
{
    [Fact]
    public void Parse_strings_reads_comments_and_escapes()
    {
        var table = Loc.ParseStrings("""
            /* a block
               comment */
            "선택" = "Select"; // trailing
            "줄" = "a\nb\t\"c\" \u00e9";
            """);
        Assert.Equal("Select", table["선택"]);
        Assert.Equal("a\nb\t\"c\" é", table["줄"]);
    }

    [Fact]
    public void Parse_strings_reports_a_syntax_error_with_its_line()
    {
        var error = Assert.Throws<FormatException>(() => Loc.ParseStrings("\"a\" = \"b\";\n\"c\" \"d\";"));
        Assert.Contains("2", error.Message);
    }

    [Fact]
    public void Format_fills_positional_and_sequential_placeholders()
    {
        // %2$@ takes the second argument, and the plain %@ takes the next one in order, the first,
        // giving "b of a".
        Assert.Equal("b of a", Loc.Format("%2$@ of %@", "a", "b"));
        Assert.Equal("3 items, 100%", Loc.Format("%lld items, 100%%", 3));
        // A placeholder with no matching argument is left in the text unchanged.
        Assert.Equal("%@ stays", Loc.Format("%@ stays"));
        Assert.Equal("x %2$@", Loc.Format("%1$@ %2$@", "x"));
        // Both %1$@ count even though they repeat one argument; %% is an escape and does not
        // count.
        Assert.Equal(2, Loc.CountPlaceholders("%1$@ %1$@ %%"));
    }

    [Fact]
    public void System_language_resolves_from_the_preferences()
    {
        // The region suffix is ignored; with several preferences, the first supported one wins; an
        // unknown code falls back to En.
        Assert.Equal(AppLanguage.ZhHans, AppLanguage.ResolvedSystem(["zh-Hans-CN"]));
        Assert.Equal(AppLanguage.Fr, AppLanguage.ResolvedSystem(["fr-CA", "ko"]));
        Assert.Equal(AppLanguage.En, AppLanguage.ResolvedSystem(["xx"]));
    }

    [Fact]
    public void Every_table_parses_and_keeps_the_placeholders_of_its_keys()
    {
        // Shape sorts the placeholders, so a translation may reorder them but must keep every one
        // of them from its key.
        var placeholder = new System.Text.RegularExpressions.Regex(@"%(?:\d+\$)?(?:lld|ld|d|@)");
        string Shape(string text) => string.Join(" ", placeholder.Matches(text).Select(m => m.Value).Order());
        foreach (var language in AppLanguage.Supported.Where(l => l != AppLanguage.Ko))
        {
            var table = Loc.LoadTable(language.Code);
            Assert.True(table.Count > 150, language.Code);
            Assert.All(table, entry => Assert.Equal(Shape(entry.Key), Shape(entry.Value)));
        }
    }

    [Fact]
    public void Initialize_switches_the_texts_to_the_chosen_language()
    {
        // The finally block puts Ko back so the switch does not leak into later tests.
        try
        {
            Loc.Initialize(AppLanguage.En);
            Assert.Equal("Quit brideZo", Loc.L("brideZo 종료"));
            Assert.Equal("Export size: 3 × 4 px", Loc.L("내보내기 크기: %lld × %lld px", 3, 4));
            Loc.Initialize(AppLanguage.Fr);
            Assert.Equal("Sélection", Tool.Select.Title());
        }
        finally { Loc.Initialize(AppLanguage.Ko); }
    }
}
