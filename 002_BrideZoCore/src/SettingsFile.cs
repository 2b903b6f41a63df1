/*
 * Loads and stores JSON settings objects, by default under the user's application data folder.
 * Load turns any failure into an empty object. Save serialises indented UTF-8 through
 * WriteAllBytes, which writes a uniquely named temp file beside the target and then replaces or
 * moves it into place. The getters accept only exact JSON types, and dates pass through ToUtc in
 * both directions, so stored strings are UTC round-trip values.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrideZo.Core;

/// <summary>Shared plumbing for the apps' settings/cache JSON: safe load, atomic save, primitive
/// coercion, and invariant-culture dates.</summary>
internal static class SettingsFile
{
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "brideZo");

    /// <summary>Any failure — missing file, malformed JSON, non-object root — loads as empty.</summary>
    public static JsonObject Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new JsonObject();
            // A valid document whose root is an array or scalar also loads as an empty object.
            return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject ?? new JsonObject();
        }
        catch (Exception) { return new JsonObject(); }
    }

    /// <summary>Best effort: a settings/cache write failure must never surface to the caller.</summary>
    public static void Save(string path, JsonObject root)
    {
        // Any exception, including one rethrown by WriteAllBytes, is swallowed here, so a failed
        // save leaves the previous file in place.
        try { WriteAllBytes(path, Encoding.UTF8.GetBytes(root.ToJsonString(WriteOptions))); }
        catch (Exception) { }
    }

    /// <summary>Write via a sibling temp file + replace, so a concurrent reader never sees a truncated file.</summary>
    public static void WriteAllBytes(string path, byte[] data)
    {
        // The parent directory is created first, so a first save into a new folder succeeds.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits in the same directory, keeping the replace or move on one volume, and
        // the GUID keeps concurrent writers from sharing a temp name.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            // An existing target is replaced without a backup; the first write simply moves the
            // temp file into place.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        catch
        {
            // On failure the temp file is deleted where possible, and the original exception still
            // propagates.
            try { File.Delete(temp); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>Strict bool (JSON true only).</summary>
    public static bool GetBool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>String (JSON string only) or null.</summary>
    public static string? GetString(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Invariant round-trip date (the "O" pattern) or null; offset strings normalize to UTC.</summary>
    public static DateTime? GetDate(JsonObject o, string key) =>
        GetString(o, key) is { } s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? ToUtc(d) : null;

    /// <summary>Invariant round-trip ("O") format, normalized to UTC first.</summary>
    public static string FormatDate(DateTime date) => ToUtc(date).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Assume a Kind-less date is UTC; local dates are converted.</summary>
    public static DateTime ToUtc(DateTime date) =>
        date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();

    /// <summary>
    /// Indented output keeps the saved files readable by hand.
    /// </summary>
    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
