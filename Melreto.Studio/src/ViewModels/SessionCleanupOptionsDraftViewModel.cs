/*
 * Keeps an editable draft of the automatic session-cleanup preferences and previews its effect
 * before anything is stored. The constructor reads the stored retention and cache-cap values,
 * makes sure each has an entry in its option list, and selects it. The UI then changes the three
 * draft properties, and their setters raise change notifications for every summary that depends on
 * them. Each summary reads CurrentPlan, which reruns SessionCleanupPolicy.BuildPlan over the
 * session list at the current time on every access. Save writes the draft back to the user
 * preferences; until then the stored values stay as they were.
 */
using System.Collections.Generic;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Preferences;

namespace Melreto.Studio.ViewModels;

internal sealed class SessionCleanupOptionsDraftViewModel : BaseViewModel
{
    /// <summary>
    /// Fixed retention choices in ascending days. A stored value outside this set is added
    /// alongside them by BuildRetentionOptions and does not replace any of them.
    /// </summary>
    private static readonly IReadOnlyList<SessionCleanupRetentionOptionViewModel> DefaultRetentionOptions =
    [
        new(1, "24 hours"),
        new(3, "3 days"),
        new(7, "1 week"),
        new(14, "2 weeks"),
        new(28, "4 weeks"),
        new(30, "30 days"),
        new(90, "90 days")
    ];
    /// <summary>
    /// Cache caps in ascending size, computed with binary multiples, so "1 GB" is 1,073,741,824
    /// bytes and "512 MB" is 536,870,912 bytes.
    /// </summary>
    private static readonly IReadOnlyList<SessionCleanupMaximumCacheOptionViewModel> DefaultMaximumCacheOptions =
    [
        FromMebibytes(512, "512 MB"),
        FromGibibytes(1, "1 GB"),
        FromGibibytes(2, "2 GB"),
        FromGibibytes(5, "5 GB"),
        FromGibibytes(10, "10 GB"),
        FromGibibytes(25, "25 GB"),
        FromGibibytes(50, "50 GB")
    ];

    private readonly IUserPreferences userPreferences;
    private readonly IReadOnlyList<SessionViewModel> sessions;
    private bool isAutoCleanupEnabled;
    /// <summary>
    /// Assigned in the constructor before any caller can read it; the null-forgiving initializer
    /// only satisfies nullable analysis.
    /// </summary>
    private SessionCleanupRetentionOptionViewModel selectedRetentionOption = null!;
    private SessionCleanupMaximumCacheOptionViewModel selectedMaximumCacheOption = null!;

    public SessionCleanupOptionsDraftViewModel(
        IUserPreferences userPreferences,
        IReadOnlyList<SessionViewModel> sessions)
    {
        this.userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        // A null list becomes empty, so every preview plan then deletes nothing and the current
        // cache reads "0 B".
        this.sessions = sessions ?? Array.Empty<SessionViewModel>();

        var retentionDays = SessionCleanupPreferenceDefaults.NormalizeRetentionDays(userPreferences.SessionAutoCleanupRetentionDays);
        RetentionOptions = BuildRetentionOptions(retentionDays);
        // BuildRetentionOptions guarantees an entry whose Days equals retentionDays, so this
        // lookup matches it and the fallback to the default day count is not reached.
        SelectedRetentionOption = RetentionOptions.FirstOrDefault(option => option.Days == retentionDays)
            ?? RetentionOptions.First(option => option.Days == SessionCleanupPreferenceDefaults.RetentionDays);

        var maximumCacheBytes = SessionCleanupPreferenceDefaults.NormalizeMaximumCacheBytes(userPreferences.SessionAutoCleanupMaximumCacheBytes);
        // As with retention, BuildMaximumCacheOptions adds the normalized byte count when it is
        // absent, so the lookup below matches it directly.
        MaximumCacheOptions = BuildMaximumCacheOptions(maximumCacheBytes);
        // The fallback is the default 5 GB entry.
        SelectedMaximumCacheOption = MaximumCacheOptions.FirstOrDefault(option => option.Bytes == maximumCacheBytes)
            ?? MaximumCacheOptions.First(option => option.Bytes == SessionCleanupPreferenceDefaults.MaximumCacheBytes);

        // Set last. If the stored flag is false, the field already holds false and the setter
        // returns without raising any notifications.
        IsAutoCleanupEnabled = userPreferences.SessionAutoCleanupEnabled;
    }

    public IReadOnlyList<SessionCleanupRetentionOptionViewModel> RetentionOptions { get; }

    public IReadOnlyList<SessionCleanupMaximumCacheOptionViewModel> MaximumCacheOptions { get; }

    public bool IsAutoCleanupEnabled
    {
        get => isAutoCleanupEnabled;
        set
        {
            if (isAutoCleanupEnabled == value)
                return;

            isAutoCleanupEnabled = value;
            // The enable flags, summaries and size displays all read IsAutoCleanupEnabled,
            // directly or through EligibleCleanupSessionCount, so each one is renotified when the
            // flag flips.
            OnPropertyChanged(nameof(IsRetentionSelectionEnabled));
            OnPropertyChanged(nameof(IsMaximumCacheSelectionEnabled));
            OnPropertyChanged(nameof(CleanupPolicySummary));
            OnPropertyChanged(nameof(EligibleCleanupSessionCount));
            OnPropertyChanged(nameof(HasEligibleCleanupSessions));
            OnPropertyChanged(nameof(EligibleCleanupSummary));
            OnPropertyChanged(nameof(CleanupConfirmationMessage));
            OnPropertyChanged(nameof(CurrentCacheSizeDisplay));
            OnPropertyChanged(nameof(ProjectedCacheSizeDisplay));
            OnPropertyChanged(nameof(MaximumCacheSizeDisplay));
            OnPropertyChanged(nameof(IsAutoCleanupEnabled));
        }
    }

    public SessionCleanupRetentionOptionViewModel SelectedRetentionOption
    {
        get => selectedRetentionOption;
        set
        {
            if (selectedRetentionOption == value)
                return;

            // A new retention choice moves the cutoff date and so changes the plan, which means
            // every plan-derived value and the label must be renotified.
            selectedRetentionOption = value;
            OnPropertyChanged(nameof(CleanupPolicySummary));
            OnPropertyChanged(nameof(EligibleCleanupSessionCount));
            OnPropertyChanged(nameof(HasEligibleCleanupSessions));
            OnPropertyChanged(nameof(EligibleCleanupSummary));
            OnPropertyChanged(nameof(CleanupConfirmationMessage));
            OnPropertyChanged(nameof(ProjectedCacheSizeDisplay));
            OnPropertyChanged(nameof(RetentionDays));
            OnPropertyChanged(nameof(CurrentPlan));
            OnPropertyChanged(nameof(CurrentCacheSizeDisplay));
            OnPropertyChanged(nameof(SelectedRetentionLabel));
            OnPropertyChanged(nameof(SelectedRetentionOption));
        }
    }

    public SessionCleanupMaximumCacheOptionViewModel SelectedMaximumCacheOption
    {
        get => selectedMaximumCacheOption;
        set
        {
            if (selectedMaximumCacheOption == value)
                return;

            // A new cap changes which extra sessions the plan's size pass removes, and it changes
            // the cap shown in the summaries.
            selectedMaximumCacheOption = value;
            OnPropertyChanged(nameof(CleanupPolicySummary));
            OnPropertyChanged(nameof(EligibleCleanupSessionCount));
            OnPropertyChanged(nameof(HasEligibleCleanupSessions));
            OnPropertyChanged(nameof(EligibleCleanupSummary));
            OnPropertyChanged(nameof(CleanupConfirmationMessage));
            OnPropertyChanged(nameof(ProjectedCacheSizeDisplay));
            OnPropertyChanged(nameof(MaximumCacheSizeDisplay));
            OnPropertyChanged(nameof(MaximumCacheBytes));
            OnPropertyChanged(nameof(CurrentPlan));
            OnPropertyChanged(nameof(CurrentCacheSizeDisplay));
            OnPropertyChanged(nameof(SelectedMaximumCacheOption));
        }
    }

    public bool IsRetentionSelectionEnabled => IsAutoCleanupEnabled;

    public bool IsMaximumCacheSelectionEnabled => IsAutoCleanupEnabled;

    /// <summary>
    /// With "1 week" and the 5 GiB cap selected, this reads "...older than 1 week are deleted
    /// automatically, and cache is kept under 5 GB."
    /// </summary>
    public string CleanupPolicySummary =>
        IsAutoCleanupEnabled
            ? $"Unpinned sessions older than {SelectedRetentionLabel} are deleted automatically, and cache is kept under {MaximumCacheSizeDisplay}."
            : "Automatic cleanup is off.";

    /// <summary>
    /// When cleanup is off, the ternary returns 0 without building a plan, so
    /// HasEligibleCleanupSessions is false and EligibleCleanupSummary shows only the current cache.
    /// </summary>
    public int EligibleCleanupSessionCount => IsAutoCleanupEnabled ? CurrentPlan.DeleteCount : 0;

    public bool HasEligibleCleanupSessions => EligibleCleanupSessionCount > 0;

    /// <summary>
    /// Each operand builds a fresh plan, so one read can run BuildPlan several times. Example: 3
    /// deletions with 6 GiB now and 4.5 GiB after gives "Saving will delete 3 unpinned sessions.
    /// Cache will drop from 6 GB to 4.5 GB."
    /// </summary>
    public string EligibleCleanupSummary =>
        EligibleCleanupSessionCount != 0
            ? $"Saving will delete {FormatCount(EligibleCleanupSessionCount, "unpinned session")}. " +
              $"Cache will drop from {CurrentCacheSizeDisplay} to {ProjectedCacheSizeDisplay}."
            : $"Current cache: {CurrentCacheSizeDisplay}.";

    public string CleanupConfirmationMessage =>
        $"{EligibleCleanupSummary}{Environment.NewLine}{Environment.NewLine}Pinned and live sessions will be kept.";

    public string CurrentCacheSizeDisplay =>
        SessionCleanupPolicy.FormatByteSize(CurrentPlan.TotalCacheSizeBytes);

    /// <summary>
    /// When cleanup is off nothing would be deleted, so the projected size is simply the current
    /// size.
    /// </summary>
    public string ProjectedCacheSizeDisplay =>
        IsAutoCleanupEnabled
            ? SessionCleanupPolicy.FormatByteSize(CurrentPlan.ProjectedCacheSizeBytes)
            : CurrentCacheSizeDisplay;

    public string MaximumCacheSizeDisplay =>
        SessionCleanupPolicy.FormatByteSize(MaximumCacheBytes);

    /// <summary>
    /// Falls back to the default only when the selection is null, for example if a binding clears
    /// it.
    /// </summary>
    private int RetentionDays => SelectedRetentionOption?.Days ?? SessionCleanupPreferenceDefaults.RetentionDays;

    private long MaximumCacheBytes => SelectedMaximumCacheOption?.Bytes ?? SessionCleanupPreferenceDefaults.MaximumCacheBytes;

    private string SelectedRetentionLabel =>
        SelectedRetentionOption?.Label ?? FormatRetentionLabel(SessionCleanupPreferenceDefaults.RetentionDays);

    /// <summary>
    /// Passing no protected IDs means only pinned and live sessions are spared, which matches the
    /// confirmation message's promise.
    /// </summary>
    private SessionCleanupPlan CurrentPlan =>
        SessionCleanupPolicy.BuildPlan(
            sessions,
            RetentionDays,
            MaximumCacheBytes,
            DateTimeOffset.UtcNow,
            protectedSessionIds: null);

    /// <summary>
    /// Normalizes again because the selection may be a custom entry built from the stored value.
    /// The disabled branch still stores both choices, so the constructor selects them again the
    /// next time a draft is created.
    /// </summary>
    public void Save()
    {
        var normalizedRetentionDays = SessionCleanupPreferenceDefaults.NormalizeRetentionDays(RetentionDays);
        var normalizedMaximumCacheBytes = SessionCleanupPreferenceDefaults.NormalizeMaximumCacheBytes(MaximumCacheBytes);

        if (!IsAutoCleanupEnabled)
        {
            userPreferences.SessionAutoCleanupEnabled = false;
            userPreferences.SessionAutoCleanupRetentionDays = normalizedRetentionDays;
            userPreferences.SessionAutoCleanupMaximumCacheBytes = normalizedMaximumCacheBytes;
            return;
        }

        userPreferences.SessionAutoCleanupRetentionDays = normalizedRetentionDays;
        userPreferences.SessionAutoCleanupMaximumCacheBytes = normalizedMaximumCacheBytes;
        userPreferences.SessionAutoCleanupEnabled = true;
    }

    private static IReadOnlyList<SessionCleanupRetentionOptionViewModel> BuildRetentionOptions(int selectedRetentionDays)
    {
        // Example: a stored 45 days is not a default, so it is appended as "45 days" and sorting
        // places it between 30 and 90. The shared default list is returned unchanged when nothing
        // needs inserting.
        if (DefaultRetentionOptions.Any(option => option.Days == selectedRetentionDays))
            return DefaultRetentionOptions;

        return DefaultRetentionOptions
            .Append(new SessionCleanupRetentionOptionViewModel(selectedRetentionDays, FormatRetentionLabel(selectedRetentionDays)))
            .OrderBy(option => option.Days)
            .ToArray();
    }

    private static IReadOnlyList<SessionCleanupMaximumCacheOptionViewModel> BuildMaximumCacheOptions(long selectedMaximumCacheBytes)
    {
        // Example: a stored 3 GiB (3,221,225,472 bytes) gets the label "3 GB" from FormatByteSize
        // and sorts between the 2 GB and 5 GB entries.
        if (DefaultMaximumCacheOptions.Any(option => option.Bytes == selectedMaximumCacheBytes))
            return DefaultMaximumCacheOptions;

        return DefaultMaximumCacheOptions
            .Append(new SessionCleanupMaximumCacheOptionViewModel(
                selectedMaximumCacheBytes,
                SessionCleanupPolicy.FormatByteSize(selectedMaximumCacheBytes)))
            .OrderBy(option => option.Bytes)
            .ToArray();
    }

    /// <summary>
    /// Used for custom entries and for the null-selection label. 1, 7, 14 and 28 reuse the default
    /// wording, and any other count reads like "45 days".
    /// </summary>
    private static string FormatRetentionLabel(int days) =>
        days switch
        {
            1 => "24 hours",
            7 => "1 week",
            14 => "2 weeks",
            28 => "4 weeks",
            _ => $"{days} days"
        };

    /// <summary>
    /// 1 gives "1 unpinned session"; 3 gives "3 unpinned sessions".
    /// </summary>
    private static string FormatCount(int count, string noun) =>
        count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// The long literals make the multiplication 64-bit, which is what lets the larger
    /// FromGibibytes caps such as 50 GiB (53,687,091,200 bytes) fit without int overflow.
    /// </summary>
    private static SessionCleanupMaximumCacheOptionViewModel FromMebibytes(int mebibytes, string label) =>
        new(Bytes: mebibytes * 1024L * 1024L, label);

    private static SessionCleanupMaximumCacheOptionViewModel FromGibibytes(int gibibytes, string label) =>
        new(Bytes: gibibytes * 1024L * 1024L * 1024L, label);
}

/// <summary>
/// Records compare by value, so the setters' equality check treats options with equal Days and
/// Label as the same selection.
/// </summary>
internal sealed record SessionCleanupRetentionOptionViewModel(int Days, string Label);
internal sealed record SessionCleanupMaximumCacheOptionViewModel(long Bytes, string Label);
