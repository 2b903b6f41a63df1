/*
 * Tracks how long the app has been installed and whether a support key was verified, both kept in
 * one JSON settings object that SettingsFile loads and saves. The constructor restores or stamps
 * the install date, CountdownSeconds turns whole elapsed weeks into a reminder length, and
 * MarkSupporter records verification, after which the countdown is always null.
 */
namespace BrideZo.Core;

using System.Text.Json.Nodes;

/// <summary>
/// Countdown shown with the support reminder, plus the persisted install date and supporter
/// marker. All times here are UTC.
/// </summary>
public sealed class SupportReminder : ObservableObject
{
    private readonly string path;
    private readonly JsonObject root;

    /// <summary>
    /// Shared instance when the host has not injected its own.
    /// </summary>
    public static SupportReminder Shared => SharedInstance.Value;

    /// <summary>
    /// Shared default path.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(SettingsFile.DefaultDirectory, "support.json");

    private const string InstallDateKey = "installDate";
    private const string SupporterVerifiedAtKey = "supporterVerifiedAt";

    private DateTime? supporterVerifiedAt;

    /// <summary>
    /// Initializes a new instance of the <see cref="SupportReminder"/> class.
    /// </summary>
    public SupportReminder(string path, DateTime? now = null)
    {
        this.path = path;
        this.root = SettingsFile.Load(path);

        DateTime installDate;
        var storedInstallDate = SettingsFile.GetDate(this.root, InstallDateKey);
        // A stored date wins, so the reminder clock keeps its original start across launches.
        if (storedInstallDate is { } value)
        {
            installDate = value;
            this.InstallDate = installDate;
        }
        else
        {
            // On first run, stamp the current or injected time in UTC and persist it at once, so a
            // later launch reads it back instead of restarting the clock.
            installDate = SettingsFile.ToUtc(now ?? DateTime.UtcNow);
            this.InstallDate = installDate;
            this.root[InstallDateKey] = SettingsFile.FormatDate(installDate);
            SettingsFile.Save(path, this.root);
        }

        this.supporterVerifiedAt = SettingsFile.GetDate(this.root, SupporterVerifiedAtKey);
    }

    /// <summary>
    /// Gets the restored supporter marker.
    /// </summary>
    public DateTime? SupporterVerifiedAt
    {
        get => this.supporterVerifiedAt;
        private set => this.Set(ref this.supporterVerifiedAt, value);
    }

    /// <summary>
    /// Gets a value indicating whether no reminder is needed.
    /// </summary>
    public bool IsSupporter => this.SupporterVerifiedAt != null;

    /// <summary>
    /// Gets when the reminder clock began.
    /// </summary>
    public DateTime InstallDate { get; }

    /// <summary>
    /// Countdown seconds for the current week.
    /// </summary>
    public int? CountdownSeconds(DateTime? now = null)
    {
        if (this.IsSupporter)
        {
            return null;
        }
        // A now earlier than InstallDate gives a negative span, which the cast below truncates to
        // zero or less, so it still returns null.
        var elapsed = SettingsFile.ToUtc(now ?? DateTime.UtcNow) - this.InstallDate;
        var week = (int)(elapsed.TotalSeconds / WeekLength.TotalSeconds);
        // Elapsed weeks are truncated. Day 10 is week 1 and gives 4 + 1 = 5 seconds, day 77 is
        // week 11 and gives 15, and every later week stays at MaxSeconds. Before the first full
        // week there is no countdown.
        return week < 1 ? null : Math.Min(MaxSeconds, 4 + week);
    }

    /// <summary>
    /// Marks supporter status after a downloaded key verifies successfully.
    /// </summary>
    public void MarkSupporter(DateTime? at = null)
    {
        var verifiedAt = SettingsFile.ToUtc(at ?? DateTime.UtcNow);
        this.SupporterVerifiedAt = verifiedAt;
        // IsSupporter is computed from SupporterVerifiedAt, so its change is raised here by hand
        // for anything bound to it.
        this.OnPropertyChanged(nameof(this.IsSupporter));
        // The gate serializes edits to the shared JSON root and the file write when several
        // threads mark at once.
        lock (this.gate)
        {
            this.root[SupporterVerifiedAtKey] = SettingsFile.FormatDate(verifiedAt);
            SettingsFile.Save(this.path, this.root);
        }
    }

    private readonly object gate = new();
    /// <summary>
    /// Built on the first read of Shared, which is when the default file is read or created.
    /// </summary>
    private static readonly Lazy<SupportReminder> SharedInstance =
        new(() => new SupportReminder(DefaultPath));

    /// <summary>
    /// Length of one reminder week.
    /// </summary>
    public static readonly TimeSpan WeekLength = TimeSpan.FromDays(7);

    /// <summary>
    /// First-week countdown lower bound.
    /// </summary>
    public const int FirstWeekSeconds = 5;

    /// <summary>
    /// Countdown upper bound.
    /// </summary>
    public const int MaxSeconds = 15;
}
