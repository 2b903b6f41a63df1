/*
 * The screenshot tool's settings: the four global shortcuts, the save folder, appearance and
 * language, persisted as JSON under SettingsFile.DefaultDirectory. Every setter raises
 * PropertyChanged with its own name and saves at once. Auto-save and close-after-copy have no
 * control in the UI; they are read from the same file.
 */
using System.Text.Json.Nodes;
using SkiaSharp;

namespace BrideZo.Core;

/// <summary>A system-wide key combination: a Win32 virtual key and MOD_* bits (Alt 1, Ctrl 2, Shift 4, Win 8).</summary>
public sealed record GlobalShortcut(int VirtualKey, uint Modifiers)
{
    public const uint Alt = 1, Control = 2, Shift = 4, Win = 8;

    /// <summary>A real key with at least one of Ctrl, Alt or Win: Shift alone would take typing keys away.</summary>
    public bool IsValidGlobalShortcut =>
        VirtualKey is > 0 and < 0xFF && (Modifiers & ~0xFu) == 0 && (Modifiers & (Alt | Control | Win)) != 0
        && VirtualKey is not (0x10 or 0x11 or 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5);

    /// <summary>The key caps in reading order, e.g. ["Ctrl", "Shift", "A"].</summary>
    public IReadOnlyList<string> KeyCaps
    {
        get
        {
            var caps = new List<string>();
            if ((Modifiers & Control) != 0) caps.Add("Ctrl");
            if ((Modifiers & Alt) != 0) caps.Add("Alt");
            if ((Modifiers & Shift) != 0) caps.Add("Shift");
            if ((Modifiers & Win) != 0) caps.Add("Win");
            caps.Add(KeyName(VirtualKey));
            return caps;
        }
    }

    public string DisplayString => string.Join("+", KeyCaps);

    static string KeyName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x1B => "Esc", 0x20 => "Space",
        0x21 => "PageUp", 0x22 => "PageDown", 0x23 => "End", 0x24 => "Home",
        0x25 => "←", 0x26 => "↑", 0x27 => "→", 0x28 => "↓",
        0x2C => "PrintScreen", 0x2D => "Insert", 0x2E => "Delete",
        0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/", 0xC0 => "`",
        0xDB => "[", 0xDC => "\\", 0xDD => "]", 0xDE => "'",
        _ => "0x" + vk.ToString("X2"),
    };

    internal JsonObject ToJson() => new() { ["vk"] = VirtualKey, ["mods"] = Modifiers };

    internal static GlobalShortcut? FromJson(JsonNode? node) =>
        node is JsonObject o && o["vk"] is JsonValue vk && vk.TryGetValue<int>(out var key)
            && o["mods"] is JsonValue mods && mods.TryGetValue<uint>(out var bits)
            ? new GlobalShortcut(key, bits) : null;
}

/// <summary>File names the tool proposes and writes.</summary>
public static class FileNaming
{
    /// <summary>The document's name made safe for a file name, with the extension, e.g. "a-b.png" for "a/b".</summary>
    public static string SaveFileName(string name, string extension)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = string.Concat(name.Select(c => invalid.Contains(c) || c is '/' or '\\' or ':' ? '-' : c)).Trim();
        return (safe.Length == 0 ? "brideZo" : safe) + "." + extension;
    }

    /// <summary>The name of a new capture, stamped with the time: "brideZo 2026-12-18 10.45.00".</summary>
    public static string CaptureName(DateTime now) =>
        "brideZo " + now.ToString("yyyy-MM-dd HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class CaptureSettings : ObservableObject
{
    private readonly string path;
    private readonly JsonObject root;

    public static CaptureSettings Shared => SharedInstance.Value;
    public static string DefaultPath => Path.Combine(SettingsFile.DefaultDirectory, "settings.json");
    private static readonly Lazy<CaptureSettings> SharedInstance = new(() => new CaptureSettings(DefaultPath));

    public CaptureSettings(string path)
    {
        this.path = path;
        root = SettingsFile.Load(path);
    }

    public GlobalShortcut? AreaShortcut { get => Shortcut("areaShortcut"); set => SetShortcut("areaShortcut", value); }
    public GlobalShortcut? WindowShortcut { get => Shortcut("windowShortcut"); set => SetShortcut("windowShortcut", value); }
    public GlobalShortcut? FullScreenShortcut { get => Shortcut("fullScreenShortcut"); set => SetShortcut("fullScreenShortcut", value); }
    public GlobalShortcut? ClipboardShortcut { get => Shortcut("clipboardShortcut"); set => SetShortcut("clipboardShortcut", value); }

    public string? SaveDirectory
    {
        get => SettingsFile.GetString(root, "saveDirectory");
        set => Store("saveDirectory", value is null ? null : JsonValue.Create(value));
    }

    /// <summary>The save folder when it exists, else null.</summary>
    public string? UsableSaveDirectory => SaveDirectory is { } dir && Directory.Exists(dir) ? dir : null;

    public AppearanceMode AppearanceMode
    {
        get => Enum.TryParse<AppearanceMode>(SettingsFile.GetString(root, "appearance"), out var mode) ? mode : AppearanceMode.System;
        set => Store("appearance", JsonValue.Create(value.ToString()));
    }

    public AppLanguage Language
    {
        get => AppLanguage.FromCode(SettingsFile.GetString(root, "language")) ?? AppLanguage.System;
        set => Store("language", JsonValue.Create(value.Code));
    }

    public bool FaceCoverTipDismissed
    {
        get => SettingsFile.GetBool(root, "faceCoverTipDismissed");
        set => Store("faceCoverTipDismissed", JsonValue.Create(value));
    }

    public bool CloseAfterCopy => SettingsFile.GetBool(root, "closeAfterCopy");

    /// <summary>
    /// With auto-save on and a usable save folder, writes the image there as a dated PNG and
    /// returns its path; otherwise null. A failed write is null too.
    /// </summary>
    public string? AutoSave(SKBitmap image, double pixelScale)
    {
        if (!SettingsFile.GetBool(root, "autoSave") || UsableSaveDirectory is not { } dir) return null;
        if (Exporter.Encode(image, ExportFormat.Png, pixelScale) is not { } data) return null;
        var stem = FileNaming.CaptureName(DateTime.Now);
        var target = Path.Combine(dir, FileNaming.SaveFileName(stem, "png"));
        for (int n = 2; File.Exists(target); n++) target = Path.Combine(dir, FileNaming.SaveFileName($"{stem} ({n})", "png"));
        try { SettingsFile.WriteAllBytes(target, data); return target; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private GlobalShortcut? Shortcut(string key) => GlobalShortcut.FromJson(root[key]);

    private void SetShortcut(string key, GlobalShortcut? value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        Store(key, value?.ToJson(), name);

    private void Store(string key, JsonNode? value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (JsonNode.DeepEquals(root[key], value)) return;
        root[key] = value;
        SettingsFile.Save(path, root);
        OnPropertyChanged(name);
    }
}
