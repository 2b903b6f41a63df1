/*
 * Draws a sticker thumbnail and keeps the user's sticker state on disk. RenderThumbnail draws an
 * emoji or fits an image, centred, into a square transparent bitmap. StickerLibrary holds PNG
 * files in one folder: it loads them newest first by last write time, prepends new ones and
 * deletes removed ones, always replacing Items with a fresh list. StickerRecents keeps up to 24
 * strings in a JSON file, each "e:" plus an emoji or "i:" plus a library file name. Image entries
 * are resolved against a library's Items when read, so they depend on the library having loaded.
 * Both classes write through a ".tmp" file that is then moved over the target.
 */
using System.Linq;
using SkiaSharp;

namespace BrideZo.Core;

public static class StickerRenderer
{
    /// <summary>Renders the sticker's own artwork on a transparent background, with no matte.</summary>
    public static SKBitmap RenderThumbnail(StickerSource source, int pixelSize)
    {
        // A zero or negative size still yields a 1×1 bitmap.
        pixelSize = Math.Max(1, pixelSize);
        var bitmap = new SKBitmap(new SKImageInfo(
            pixelSize,
            pixelSize,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));

        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        var bounds = new RectD(0, 0, pixelSize, pixelSize);
        if (source.AsEmoji is { } emoji)
        {
            Renderer.DrawEmoji(emoji, bounds, canvas);
        }
        else if (source.AsImage is { Image.Width: > 0, Image.Height: > 0 } sticker)
        {
            // Uniform scale that fits the whole image inside the square. For example, a 400×200
            // image at size 100 gives scale 0.25 and a 100×50 draw rect at y 25. Images with zero
            // width or height are skipped by the pattern above.
            var scale = Math.Min(
                (double)pixelSize / sticker.Image.Width,
                (double)pixelSize / sticker.Image.Height);
            var width = sticker.Image.Width * scale;
            var height = sticker.Image.Height * scale;
            Renderer.DrawBitmap(
                sticker.Image,
                new RectD((pixelSize - width) / 2.0, (pixelSize - height) / 2.0, width, height),
                canvas,
                true);
        }

        // The canvas is disposed on return. The bitmap belongs to the caller.
        return bitmap;
    }
}

/// <summary>The user's sticker collection: PNG images kept in the managed folder survive restarts
/// and are listed newest first.</summary>
public sealed class StickerLibrary : ObservableObject
{
    /// <summary>
    /// The shared library is built on first use, and its constructor creates the folder and reads
    /// every image in it.
    /// </summary>
    private static readonly Lazy<StickerLibrary> SharedInstance = new(() => new StickerLibrary(DefaultDirectory));

    public static StickerLibrary Shared => SharedInstance.Value;

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "brideZo",
        "Stickers");

    /// <summary>
    /// Id is a fresh Guid on every load, so it is not stable across Reload. Remove matches on it.
    /// </summary>
    public sealed record Item(Guid Id, StickerImage Sticker, string Path);

    public string Directory { get; }

    private IReadOnlyList<Item> items = Array.Empty<Item>();

    public IReadOnlyList<Item> Items
    {
        get => items;
        private set => Set(ref items, value);
    }

    public StickerLibrary(string directory)
    {
        Directory = directory;
        try
        {
            // If the folder can't be created, the failure is ignored and Reload simply finds no
            // files.
            System.IO.Directory.CreateDirectory(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        Reload();
    }

    public void Reload()
    {
        // The tuple's Created field holds the last write time in UTC, not the creation time.
        var files = new List<(string Path, DateTime Created)>();
        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(Directory))
            {
                // Only visible files with a .png extension in any case count, so leftover ".tmp"
                // files from Add are never listed.
                if (string.Equals(System.IO.Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)
                    && (File.GetAttributes(path) & FileAttributes.Hidden) == 0)
                {
                    files.Add((path, File.GetLastWriteTimeUtc(path)));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        var loaded = new List<Item>();
        foreach (var file in files.OrderByDescending(f => f.Created))
        {
            var path = file.Path;
            // Files that ImageLoading.Load can't read return null and are left out silently.
            if (ImageLoading.Load(path) is { } image)
            {
                loaded.Add(new Item(Guid.NewGuid(), new StickerImage(image.Image, image.Name), path));
            }
        }

        Items = loaded;
    }

    public StickerImage? Add(SKBitmap image, string name)
    {
        // The image is re-encoded as PNG whatever its source format. A failed encode adds nothing
        // and returns null.
        var bytes = Exporter.Encode(image, ExportFormat.Png, 1);
        if (bytes is null)
        {
            return null;
        }

        // Characters that are invalid in file names become '-', and eight hex digits of a new Guid
        // are appended. For example, the name "a/b" becomes "a-b-" plus eight hex digits and
        // ".png", so repeated names don't collide.
        var path = System.IO.Path.Combine(
            Directory,
            string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c))
            + "-" + Guid.NewGuid().ToString("N")[..8] + ".png");

        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var temporary = path + ".tmp";
            // Writing to ".tmp" first means the ".png" name only appears once the bytes are
            // complete.
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var sticker = new StickerImage(image, name);
        // Prepending keeps the newest-first order that Reload produces.
        Items = new[] { new Item(Guid.NewGuid(), sticker, path) }.Concat(items).ToList();
        return sticker;
    }

    /// <summary>Copies dropped image files into the library; returns the usable stickers added.</summary>
    public List<StickerImage> ImportFiles(IEnumerable<string> paths)
    {
        var added = new List<StickerImage>();
        foreach (var path in paths)
        {
            // Each file is loaded and copied in through Add. Files that fail to load or save are
            // skipped without error.
            if (ImageLoading.Load(path) is { } image && Add(image.Image, image.Name) is { } sticker)
            {
                added.Add(sticker);
            }
        }

        return added;
    }

    public void Remove(Item item)
    {
        try
        {
            // If the delete fails, the item still leaves Items, but the file returns on the next
            // Reload.
            File.Delete(item.Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        Items = items.Where(i => i.Id != item.Id).ToList();
    }
}

/// <summary>The most recently burned stickers, up to <see cref="Limit"/>, most-recent first, persisted
/// between sessions. Emoji are recorded directly; a library image records by its file name, so a
/// recent whose file was removed simply stops resolving.</summary>
public sealed class StickerRecents : ObservableObject
{
    public const int Limit = 24;

    private static readonly Lazy<StickerRecents> SharedInstance = new(() => new StickerRecents(DefaultPath));

    public static StickerRecents Shared => SharedInstance.Value;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "brideZo",
        "sticker-recents.json");

    /// <summary>
    /// Id is the raw stored entry string.
    /// </summary>
    public sealed record Recent(string Id, StickerSource Source);

    private readonly string path;
    private IReadOnlyList<string> entries;

    public IReadOnlyList<string> Entries
    {
        get => entries;
        private set => Set(ref entries, value);
    }

    public StickerRecents(string path)
    {
        this.path = path;
        entries = Load(path);
    }

    private static IReadOnlyList<string> Load(string path)
    {
        try
        {
            // A missing file gives an empty list, and so does a JSON literal null. Unreadable or
            // malformed content is caught and also gives an empty list.
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new List<string>()
                : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return Array.Empty<string>();
        }
    }

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporary = path + ".tmp";
            File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(entries));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Record(StickerSource source, StickerLibrary? library = null)
    {
        string entry;
        if (source.AsEmoji is { } emoji)
        {
            entry = "e:" + emoji;
        }
        else if (source.AsImage is { } sticker)
        {
            // Only a sticker equal to one of the library's items can be recorded, because the
            // entry stores that item's file name.
            var item = (library ?? StickerLibrary.Shared).Items.FirstOrDefault(i => i.Sticker.Equals(sticker));
            if (item is null)
            {
                return; // An image from outside the library has no file to recall.
            }

            entry = "i:" + Path.GetFileName(item.Path);
        }
        else
        {
            return;
        }

        // Removing any earlier copy before inserting at the front moves a repeat to the top rather
        // than duplicating it. Take(Limit) drops the oldest, so a 25th distinct entry pushes out
        // the last one.
        var updated = entries.Where(e => e != entry).ToList();
        updated.Insert(0, entry);
        Entries = updated.Take(Limit).ToList();
        // Every record saves at once. Save errors are ignored, so the in-memory list can run ahead
        // of the file.
        Save();
    }

    /// <summary>The recents in most-recent-first order, resolved against the library.</summary>
    public IReadOnlyList<Recent> Recents(StickerLibrary? library = null)
    {
        var resolved = new List<Recent>();
        foreach (var entry in entries)
        {
            // The part after the two-character prefix is the payload. Entries with any other
            // prefix are skipped.
            if (entry.StartsWith("e:", StringComparison.Ordinal))
            {
                resolved.Add(new Recent(entry, StickerSource.Emoji(entry[2..])));
            }
            else if (entry.StartsWith("i:", StringComparison.Ordinal))
            {
                var name = entry[2..];
                // The first item with that file name is used. If none matches, the entry is
                // skipped here but stays stored.
                var item = (library ?? StickerLibrary.Shared).Items
                    .FirstOrDefault(i => Path.GetFileName(i.Path) == name);
                if (item is not null)
                {
                    resolved.Add(new Recent(entry, StickerSource.Image(item.Sticker)));
                }
            }
        }

        return resolved;
    }
}
