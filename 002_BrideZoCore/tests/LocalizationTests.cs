namespace BrideZo.Core.Tests;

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
        Assert.Equal("b of a", Loc.Format("%2$@ of %@", "a", "b"));
        Assert.Equal("3 items, 100%", Loc.Format("%lld items, 100%%", 3));
        Assert.Equal("%@ stays", Loc.Format("%@ stays"));
        Assert.Equal("x %2$@", Loc.Format("%1$@ %2$@", "x"));
        Assert.Equal(2, Loc.CountPlaceholders("%1$@ %1$@ %%"));
    }

    [Fact]
    public void System_language_resolves_from_the_preferences()
    {
        Assert.Equal(AppLanguage.ZhHans, AppLanguage.ResolvedSystem(["zh-Hans-CN"]));
        Assert.Equal(AppLanguage.Fr, AppLanguage.ResolvedSystem(["fr-CA", "ko"]));
        Assert.Equal(AppLanguage.En, AppLanguage.ResolvedSystem(["xx"]));
    }
}
