/*
 * Tests the file-backed stores: text history, sticker library and recents, and the support
 * reminder, plus the sticker thumbnail. Each test uses its own TempDir and reopens a store from
 * the same path, which proves its state reached disk and not just memory.
 */
namespace BrideZo.Core.Tests;

public class PersistenceTests
{
    [Fact]
    public void Text_history_dedupes_replaces_persists_and_drops_the_file_when_cleared()
    {
        using var dir = new TempDir();
        var path = dir.File("history.json");
        var history = new TextHistory(path);
        var first = history.Record("x");
        var second = history.Record("y");
        // Recording text that is already present returns the existing entry's id and adds nothing.
        Assert.Equal(second.Id, history.Record("y").Id);
        history.Record("z", replacing: first.Id);
        // Text that is only whitespace records nothing and gives null.
        Assert.Null(history.Record("   "));

        var reloaded = new TextHistory(path);
        Assert.Equal(["z", "y"], reloaded.Entries.Select(e => e.Text));
        Assert.Equal(first.Id, reloaded.Entries[0].Id);
        reloaded.Remove(second.Id);
        Assert.Single(new TextHistory(path).Entries);
        reloaded.Clear();
        // Clearing deletes the file instead of writing an empty list.
        Assert.False(File.Exists(path));

        // A corrupt file loads as an empty history and does not throw.
        File.WriteAllText(path, "{ not json");
        Assert.Empty(new TextHistory(path).Entries);
    }

    [Fact]
    public void Text_history_keeps_the_newest_thirty()
    {
        using var dir = new TempDir();
        var history = new TextHistory(dir.File("history.json"));
        // Limit + 2 records, t0 to t31; the oldest ones drop, and the newest, t31, comes first.
        for (int i = 0; i < TextHistory.Limit + 2; i++) history.Record("t" + i);
        Assert.Equal(TextHistory.Limit, history.Entries.Count);
        Assert.Equal("t31", history.Entries[0].Text);
    }

    [Fact]
    public void Sticker_library_adds_imports_and_removes_and_recents_persist()
    {
        using var dir = new TempDir();
        var library = new StickerLibrary(dir.File("stickers"));
        var added = library.Add(TestImages.Solid(20, 10, SKColors.Blue), "a/b")!;
        File.WriteAllBytes(dir.File("import.png"), Exporter.Encode(TestImages.Solid(5, 5, SKColors.Green), ExportFormat.Png)!);
        // The missing file is skipped. The import lands at index 0 and the earlier Add at index 1,
        // whose "a/b" name is stored as a-b-….
        library.ImportFiles([dir.File("import.png"), dir.File("missing.png")]);
        Assert.Equal(2, library.Items.Count);
        Assert.StartsWith("a-b-", Path.GetFileName(library.Items[1].Path));

        var recents = new StickerRecents(dir.File("recents.json"));
        // The repeated emoji collapses to one entry and moves back to the front. Reloading against
        // a fresh library must resolve the image by its stored path, and its 20×10 size gives an
        // aspect ratio of 2.0.
        recents.Record(StickerSource.Emoji("😀"), library);
        recents.Record(StickerSource.Image(added), library);
        recents.Record(StickerSource.Emoji("😀"), library);
        var again = new StickerRecents(dir.File("recents.json")).Recents(new StickerLibrary(dir.File("stickers")));
        Assert.Equal(["😀", null], again.Select(r => r.Source.AsEmoji));
        Assert.Equal(2.0, again[1].Source.AspectRatio);

        library.Remove(library.Items[0]);
        Assert.Single(new StickerLibrary(dir.File("stickers")).Items);
    }

    [Fact]
    public void Sticker_thumbnail_letterboxes_into_a_square()
    {
        // The 40×20 image scales to 40×20 inside a 40×40 square, centred on rows 10 to 30. Row 2
        // is the transparent band, and the centre is blue.
        using var thumb = StickerRenderer.RenderThumbnail(
            StickerSource.Image(new StickerImage(TestImages.Solid(40, 20, SKColors.Blue), "wide")), 40);
        Assert.Equal((40, 40), (thumb.Width, thumb.Height));
        Assert.Equal(0, thumb.GetPixel(20, 2).Alpha);
        Assert.Equal(SKColors.Blue, thumb.GetPixel(20, 20));
    }

    [Fact]
    public void Support_reminder_counts_down_by_weeks_and_persists_the_supporter_mark()
    {
        using var dir = new TempDir();
        var path = dir.File("support.json");
        var installed = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var reminder = new SupportReminder(path, installed);

        // No countdown in the first week. 5 s at day 10, and a cap of 15 s that is already reached
        // by day 77.
        Assert.Null(reminder.CountdownSeconds(installed.AddDays(6)));
        Assert.Equal(5, reminder.CountdownSeconds(installed.AddDays(10)));
        Assert.Equal(15, reminder.CountdownSeconds(installed.AddDays(77)));
        Assert.Equal(15, reminder.CountdownSeconds(installed.AddDays(400)));

        // A second instance keeps the install date already stored in the file and ignores the
        // later date it is given.
        var again = new SupportReminder(path, installed.AddDays(30));
        Assert.Equal(installed, again.InstallDate);
        again.MarkSupporter(installed.AddDays(31));
        // Without an install date, the supporter mark still loads from the file and suppresses the
        // countdown.
        var supporter = new SupportReminder(path);
        Assert.True(supporter.IsSupporter);
        Assert.Null(supporter.CountdownSeconds(installed.AddDays(60)));
    }
}
