/*
 * Keeps a persisted list of recent extracted texts, newest first and capped at Limit, loaded once
 * from a JSON file in the constructor. Record, Remove and Clear each build a new list, assign it
 * to Entries and then rewrite the file, so the file follows memory after every change. Failures
 * never throw: a bad or unreadable file loads as empty, and a failed save leaves only the
 * in-memory list.
 */
namespace BrideZo.Core;

using System.Text;
using System.Text.Json;

/// <summary>
/// 30 most recent extraction results, newest first. No cap on characters — long text is
/// legitimate.
/// </summary>
public sealed class TextHistory : ObservableObject
{
    /// <summary>
    /// One recorded extraction result.
    /// </summary>
    /// <param name="Id">
    /// The Id value.
    /// </param>
    /// <param name="Text">
    /// The Text value.
    /// </param>
    /// <param name="Date">
    /// The Date value.
    /// </param>
    public sealed record Entry(
        Guid Id,
        string Text,
        DateTime Date
    );

    /// <summary>
    /// Shared instance when the host has not injected its own.
    /// </summary>
    public static TextHistory Shared => SharedInstance.Value;

    /// <summary>
    /// Shared default path.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(SettingsFile.DefaultDirectory, "text-history.json");

    private readonly string path;
    private IReadOnlyList<Entry> entries;

    /// <summary>
    /// Initializes a new instance of the <see cref="TextHistory"/> class.
    /// </summary>
    public TextHistory(string path)
    {
        this.path = path;
        this.entries = Load(path);
    }

    /// <summary>
    /// The retained entries, newest first.
    /// </summary>
    public IReadOnlyList<Entry> Entries
    {
        get => this.entries;
        private set => this.Set(ref this.entries, value);
    }

    /// <summary>
    /// Number of retained entries.
    /// </summary>
    public const int Limit = 30;

    private static readonly Lazy<TextHistory> SharedInstance =
        new(() => new TextHistory(DefaultPath));

    private static IReadOnlyList<Entry> Load(string path)
    {
        try
        {
            // A missing file, a JSON null, or entries without text reduce to an empty or filtered
            // list, and a file holding more than Limit entries keeps only its first 30.
            return !File.Exists(path)
                ? Array.Empty<Entry>()
                : (JsonSerializer.Deserialize<List<Entry>>(
                    File.ReadAllText(path, Encoding.UTF8))
                    ?? [])
                .Where(e => e is not null && e.Text is not null)
                .Take(Limit)
                .ToList();
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or JsonException)
        {
            return Array.Empty<Entry>();
        }
    }

    private void Save()
    {
        try
        {
            // An empty history removes the file rather than writing an empty array, so Clear or
            // removing the last entry leaves no file behind.
            if (this.entries.Count == 0)
            {
                if (File.Exists(this.path))
                {
                    File.Delete(this.path);
                }
            }
            else
            {
                SettingsFile.WriteAllBytes(
                    path, JsonSerializer.SerializeToUtf8Bytes(this.entries));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A deleted history just won't save; never take the app down over it.
        }
    }

    /// <summary>
    /// Newest first, de-duplicated by content (an identical re-extract keeps its Id and
    /// moves to the top), trimmed to 30.
    /// </summary>
    public Entry Record(string text, Guid? replacing = null, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank or whitespace text records nothing and returns null despite the non-nullable
            // return type; the list and file stay as they were.
            return null!;
        }
        // The Id comes from the caller's replacing Id first, otherwise from an entry with the same
        // text, otherwise it is new.
        var id = replacing ?? this.entries.FirstOrDefault(e => e.Text == text)?.Id;
        var entry = new Entry(
            id ?? Guid.NewGuid(), text, now ?? DateTime.UtcNow);
        // This drops both the entry being replaced and any entry with the same text. With [1:"x",
        // 2:"y"], Record("y") keeps Id 2 and gives [2:"y", 1:"x"]. Record("y", replacing: 1) gives
        // just [1:"y"], because entry 1 matches the Id and entry 2 matches the text.
        var rest = this.entries.Where(e => e.Id != entry.Id && e.Text != text).ToList();
        rest.Insert(0, entry);
        this.Entries = rest.Take(Limit).ToList();
        this.Save();
        return entry;
    }

    /// <summary>
    /// Remove a single entry and persist.
    /// </summary>
    public void Remove(Guid id)
    {
        // An unknown Id leaves the content unchanged but still rewrites the file.
        this.Entries = this.entries.Where(e => e.Id != id).ToList();
        this.Save();
    }

    /// <summary>
    /// Clear all entries and persist.
    /// </summary>
    public void Clear()
    {
        this.Entries = Array.Empty<Entry>();
        this.Save();
    }
}
