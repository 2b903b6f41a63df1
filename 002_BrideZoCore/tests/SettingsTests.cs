/*
 * Checks that CaptureSettings persists its values and raises PropertyChanged once per real change.
 * It also checks that auto-save needs the file flag, along with GlobalShortcut equality,
 * validation and display, and FileNaming's cleanup of save names.
 */
namespace BrideZo.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Capture_settings_persist_and_announce_each_change_by_name()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        var settings = new CaptureSettings(path);
        var changed = new List<string?>();
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        settings.AreaShortcut = new GlobalShortcut(0x41, GlobalShortcut.Control | GlobalShortcut.Shift);
        settings.ClipboardShortcut = new GlobalShortcut(0x56, GlobalShortcut.Alt);
        // Assigning an equal shortcut again raises no event, so "AreaShortcut" appears only once
        // in the expected list.
        settings.AreaShortcut = new GlobalShortcut(0x41, GlobalShortcut.Control | GlobalShortcut.Shift);
        settings.SaveDirectory = dir.Path;
        settings.AppearanceMode = AppearanceMode.Dark;
        settings.Language = AppLanguage.Ja;
        settings.FaceCoverTipDismissed = true;

        Assert.Equal(["AreaShortcut", "ClipboardShortcut", "SaveDirectory", "AppearanceMode", "Language", "FaceCoverTipDismissed"], changed);
        var again = new CaptureSettings(path);
        // Control | Shift reloads as the value 6.
        Assert.Equal(new GlobalShortcut(0x41, 6), again.AreaShortcut);
        Assert.Null(again.WindowShortcut);
        Assert.Equal((dir.Path, AppearanceMode.Dark, AppLanguage.Ja, true),
            (again.UsableSaveDirectory, again.AppearanceMode, again.Language, again.FaceCoverTipDismissed));
        // UsableSaveDirectory gives null once the chosen directory does not exist.
        again.SaveDirectory = dir.File("gone");
        Assert.Null(again.UsableSaveDirectory);
    }

    [Fact]
    public void Fresh_settings_follow_the_system_and_auto_save_stays_off_until_the_file_turns_it_on()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        var fresh = new CaptureSettings(path);
        Assert.Equal((AppLanguage.System, AppearanceMode.System, false), (fresh.Language, fresh.AppearanceMode, fresh.CloseAfterCopy));
        using var image = TestImages.Solid(4, 4, SKColors.Red);
        fresh.SaveDirectory = dir.Path;
        // With auto-save off, AutoSave returns null even though a directory is set.
        Assert.Null(fresh.AutoSave(image, 2));

        // The $$ raw string keeps the single braces literal JSON, and serializing the path escapes
        // its backslashes.
        File.WriteAllText(path, $$"""{ "autoSave": true, "saveDirectory": {{System.Text.Json.JsonSerializer.Serialize(dir.Path)}} }""");
        var saving = new CaptureSettings(path);
        var first = saving.AutoSave(image, 2)!;
        var second = saving.AutoSave(image, 2)!;
        // Two saves in a row get distinct file names, and the scale 2 survives the round trip
        // through the file.
        Assert.NotEqual(first, second);
        Assert.EndsWith(".png", first);
        Assert.Equal(2.0, ImageLoading.Load(first)!.Scale);
    }

    [Fact]
    public void Global_shortcut_equality_validity_and_display()
    {
        // From these cases: Ctrl+Shift is 6, Ctrl+Alt is 3 and Win is 8, so Alt is 1, Ctrl 2,
        // Shift 4 and Win 8.
        var ctrlShiftA = new GlobalShortcut(0x41, 6);
        Assert.Equal(ctrlShiftA, new GlobalShortcut(0x41, 6));
        Assert.Single(new HashSet<GlobalShortcut> { ctrlShiftA, new(0x41, 6) });
        Assert.NotEqual(ctrlShiftA, new GlobalShortcut(0x41, 2));
        Assert.Equal(["Ctrl", "Shift", "A"], ctrlShiftA.KeyCaps);
        Assert.Equal("Ctrl+Alt+F5", new GlobalShortcut(0x74, 3).DisplayString);
        Assert.Equal("Win+Space", new GlobalShortcut(0x20, 8).DisplayString);

        Assert.True(ctrlShiftA.IsValidGlobalShortcut);
        // Shift alone and no modifier at all are both rejected, as are the last two combinations.
        Assert.False(new GlobalShortcut(0x41, GlobalShortcut.Shift).IsValidGlobalShortcut);
        Assert.False(new GlobalShortcut(0x41, 0).IsValidGlobalShortcut);
        Assert.False(new GlobalShortcut(0x11, 2).IsValidGlobalShortcut);
        Assert.False(new GlobalShortcut(0x41, 0x4002).IsValidGlobalShortcut);
    }

    [Fact]
    public void Save_file_name_replaces_characters_a_file_name_cannot_hold()
    {
        // Slash and colon become hyphens, and a blank name falls back to "brideZo".
        Assert.Equal("a-b.png", FileNaming.SaveFileName("a/b", "png"));
        Assert.Equal("shot 12-30.jpg", FileNaming.SaveFileName("shot 12:30", "jpg"));
        Assert.Equal("brideZo.png", FileNaming.SaveFileName("  ", "png"));
    }
}
