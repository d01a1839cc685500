/*
 * Wraps one captured visual tree snapshot as display text for a list or detail view, plus a
 * selectable flag. Each text property is recomputed from the wrapped snapshot on every read, so
 * nothing is cached. Only the selection state can change, and changing it raises a property change
 * notification. Most summaries drop blank parts, join the rest with a middle dot and use fixed
 * text when nothing is left.
 */
using System;
using System.Linq;
using Melreto.Studio.Features.Tools;

namespace Melreto.Studio.ViewModels;

internal sealed class SessionVisualTreeSnapshotViewModel : Mvvm.BaseViewModel
{
    private bool _isSelected;

    public SessionVisualTreeSnapshotViewModel(SessionVisualTreeSnapshot snapshot)
    {
        // A null snapshot is rejected here so every derived property can read from it without
        // checks.
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    public SessionVisualTreeSnapshot Snapshot { get; }

    public string SnapshotId => Snapshot.SnapshotId;

    public DateTimeOffset CapturedAtUtc => Snapshot.CapturedAtUtc;

    public string IconGlyph => "\uE67C";

    public string Title => $"{RootScopeDisplay} visual tree";

    /// <summary>
    /// Shown in the machine's local time zone on a 24-hour clock.
    /// </summary>
    public string TimeDisplay => CapturedAtUtc.ToLocalTime().ToString("HH:mm:ss");

    public string RootScopeDisplay => FormatRootScope(Snapshot.RootScope);

    /// <summary>
    /// For example, 12 nodes, a blank platform and a truncated tree give "12 nodes · truncated",
    /// while a count of one gives "1 node".
    /// </summary>
    public string DetailSummary => JoinNonEmpty(
        $"{Snapshot.NodeCount} node{(Snapshot.NodeCount == 1 ? string.Empty : "s")}",
        string.IsNullOrWhiteSpace(Snapshot.RuntimePlatform) ? null : Snapshot.RuntimePlatform,
        Snapshot.Truncated ? "truncated" : null) ?? "Visual tree snapshot";

    /// <summary>
    /// When the screenshot has no timestamp of its own, the snapshot's capture time is shown
    /// instead.
    /// </summary>
    public string ScreenshotSummary => !string.IsNullOrWhiteSpace(Snapshot.ScreenshotFrameId)
        ? $"Screenshot frame {Snapshot.ScreenshotFrameId} captured at {FormatTimestamp(Snapshot.ScreenshotCapturedAtUtc ?? Snapshot.CapturedAtUtc)}."
        : "No paired screenshot frame recorded.";

    /// <summary>
    /// Depth is listed only when it is positive; if every part is blank or off, the fixed fallback
    /// text is returned.
    /// </summary>
    public string PayloadSummary => JoinNonEmpty(
        string.IsNullOrWhiteSpace(Snapshot.VisualTreeKind) ? null : $"kind {Snapshot.VisualTreeKind}",
        string.IsNullOrWhiteSpace(Snapshot.VisualTreeFormat) ? null : $"format {Snapshot.VisualTreeFormat}",
        Snapshot.IncludeProperties ? "properties" : null,
        Snapshot.IncludeBindableProperties ? "bindables" : null,
        Snapshot.MaxDepth > 0 ? $"depth {Snapshot.MaxDepth}" : null) ?? "Compact visual tree payload captured.";

    public string SnapshotIdDisplay => $"Snapshot ID: {SnapshotId}";

    /// <summary>
    /// The payload is serialized again on every read.
    /// </summary>
    public string RawPayloadJson => RemoteToolJson.SerializePretty(Snapshot.Payload);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early means no notification is raised when the value does not change.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private static string FormatRootScope(string rootScope)
    {
        // The scope is trimmed before matching, so a whitespace-only scope reads "Visual tree" and
        // unknown scopes are shown trimmed as they are.
        return rootScope?.Trim() switch
        {
            "currentPage" => "Current page",
            "rootPage" => "Root page",
            "window" => "Window",
            null or "" => "Visual tree",
            var value => value
        };
    }

    private static string FormatTimestamp(DateTimeOffset timestampUtc) =>
        timestampUtc.ToLocalTime().ToString("HH:mm:ss");

    private static string JoinNonEmpty(params string?[] values)
    {
        // Blank parts are dropped and the rest are trimmed, so "  a ", null and "b" give "a · b".
        var cleaned = values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).ToArray();
        return cleaned.Length == 0 ? null : string.Join(" · ", cleaned);
    }
}
