/*
 * Shows the entries of a bound log source in a native UITableView and keeps the selection, scroll
 * position, probe-range highlighting and theme in step with it. The public setters run on the main
 * thread and end by calling ApplyPosition. ApplyPosition picks a target row, scrolls to it, and
 * reloads only the rows whose highlight changed. Change events from the log source can arrive on
 * any thread. Under a lock they are merged into either a pending reset or one added index range,
 * and at most one flush is queued to the main thread per batch. The flush inserts rows one by one
 * when they extend the table's current end, and otherwise reloads everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Controls;
using Melreto.Studio.Logs;
using Melreto.Studio.Theming;
using Foundation;
using UIKit;
using Microsoft.Maui.ApplicationModel;
using ThemeColorExtensions = Melreto.Studio.Theming.ThemeColorExtensions;

namespace Melreto.Studio.Platforms.MacCatalyst.Views.LogViewer;

/// <summary>
/// Native macOS view that hosts the multi-column log table.
/// </summary>
internal sealed class LogTableView : UIView
{
    /// <summary>
    /// Upper limit on rows inserted in one incremental update; a larger batch goes through
    /// ReloadAll instead.
    /// </summary>
    private const int MaximumIncrementalRowInsertCount = 500;

    private readonly UITableView _tableView;
    private readonly LogTableViewSource _tableSource;
    private readonly IMutableThemingService _themingService;
    /// <summary>
    /// Guards the pending-change fields and _isDisposed, which OnEntriesChanged writes from the
    /// event thread and the flush reads on the main thread.
    /// </summary>
    private readonly object _entriesChangeGate = new();

    private ILogSource? _logSource;
    private LogProbeRange? _probeRange;
    private int? _position;
    /// <summary>
    /// Lowest start index of rows appended since the last flush, or null when none are pending;
    /// _pendingAddedEndIndex is the matching exclusive end.
    /// </summary>
    private int? _pendingAddedStartIndex;
    private int _pendingAddedEndIndex;
    /// <summary>
    /// Set when a change cannot be applied as an append; while set, later appends are not merged
    /// and the flush does a full reload.
    /// </summary>
    private bool _pendingEntriesReset;
    /// <summary>
    /// True while a flush is queued, so further events only merge into the pending state and queue
    /// nothing more.
    /// </summary>
    private bool _isEntriesUpdateScheduled;
    /// <summary>
    /// True from a full reload until the next main-loop turn; per-row reloads are skipped then
    /// because ReloadData already refreshes every row.
    /// </summary>
    private bool _isReloadingAllRows;
    private LogScrollMode _scrollMode = LogScrollMode.TrackLatest;
    private bool _isDisposed;

    /// <summary>
    /// Initializes a new instance of the LogTableView class.
    /// </summary>
    public LogTableView(ILogTableEvents tableEvents)
    {
        ArgumentNullException.ThrowIfNull(tableEvents);

        _themingService = Resolver.Resolve<IMutableThemingService>();
        _tableSource = new LogTableViewSource(tableEvents);

        _tableView = new UITableView
        {
            BackgroundColor = UIColor.Clear,
            SeparatorStyle = UITableViewCellSeparatorStyle.SingleLine,
            RowHeight = LogTableViewSource.RowHeight,
            AllowsSelection = true,
        };

        ApplyTheme();

        _tableView.Source = _tableSource;
        _tableView.RegisterClassForCellReuse(typeof(LogTableViewCell), "logTableViewCell");
        _themingService.ThemeApplied += ThemingServiceOnThemeApplied;
        AddSubview(_tableView);
    }

    /// <summary>
    /// Runs layout for the log table.
    /// </summary>
    public override void LayoutSubviews()
    {
        base.LayoutSubviews();
        // The table always fills this view's bounds.
        _tableView.Frame = Bounds;
    }

    /// <summary>
    /// Binds the native table to a log source.
    /// </summary>
    public void SetLogSource(ILogSource logSource)
    {
        EnsureOnMainThread(() =>
        {
            // Rebinding the same source returns early, which avoids a needless full reload and
            // jump in scroll position.
            if (ReferenceEquals(_logSource, logSource))
            {
                return;
            }

            if (_logSource is not null)
            {
                _logSource.EntriesChanged -= OnEntriesChanged;
            }

            // Drops changes queued for the old source so their indices are never applied to the
            // new one. A flush already queued finds nothing pending and returns.
            ClearPendingEntryChanges();
            _logSource = logSource;
            _tableSource.SetLogSource(logSource);

            if (_logSource is not null)
            {
                _logSource.EntriesChanged += OnEntriesChanged;
            }

            ReloadAll();
        });
    }

    /// <summary>
    /// Sets or clears the cached entry index that should remain addressable.
    /// </summary>
    public void SetPosition(int? position)
    {
        EnsureOnMainThread(() =>
        {
            _position = position;
            ApplyPosition(forceScroll: true);
        });
    }

    /// <summary>
    /// Sets or clears the fetched-entry range whose entries should stand out visually.
    /// </summary>
    public void SetProbeRange(LogProbeRange? probeRange)
    {
        EnsureOnMainThread(() =>
        {
            var previousRange = _probeRange;
            _probeRange = probeRange;
            _tableSource.ProbeRange = probeRange;
            // Reloads the rows of both the old and the new range so cells leaving the range lose
            // their styling.
            RefreshRangeStyling(previousRange, probeRange);
            ApplyPosition(forceScroll: true);
        });
    }

    /// <summary>
    /// Sets whether the table tracks the latest available log entries.
    /// </summary>
    public void SetScrollMode(LogScrollMode scrollMode)
    {
        EnsureOnMainThread(() =>
        {
            _scrollMode = scrollMode;
            ApplyPosition(forceScroll: true);
        });
    }

    /// <summary>
    /// Updates the display format used for log timestamps.
    /// </summary>
    public void SetTimeFormat(LogTimeFormat timeFormat)
    {
        EnsureOnMainThread(() =>
        {
            _tableSource.TimeFormat = timeFormat;
            // The time format affects every row's text, so the whole table is reloaded.
            _tableView.ReloadData();
            ApplyPosition(forceScroll: true);
        });
    }

    private void OnEntriesChanged(object? sender, LogEntriesChangedEventArgs e)
    {
        // Ignores late events from a source that has since been replaced or detached.
        if (!ReferenceEquals(sender, _logSource))
        {
            return;
        }

        var requiresUpdate = false;

        lock (_entriesChangeGate)
        {
            if (_isDisposed)
            {
                return;
            }

            // Any reset, any removal, a missing added change or a negative start cannot be handled
            // as an append, so a full reload is queued and any pending range is dropped.
            if (e.IsReset || e.RemovedChange is not null || e.AddedChange is null || e.AddedChange.StartIndex < 0)
            {
                _pendingEntriesReset = true;
                _pendingAddedStartIndex = null;
                _pendingAddedEndIndex = 0;
            }
            else if (!_pendingEntriesReset && e.AddedChange.Count > 0)
            {
                // Merges into one covering range. For example, 5 rows at 10 and then 3 rows at 15
                // give start 10 and end 18.
                _pendingAddedStartIndex = _pendingAddedStartIndex is { } existingStart
                    ? Math.Min(existingStart, e.AddedChange.StartIndex)
                    : e.AddedChange.StartIndex;

                _pendingAddedEndIndex = Math.Max(_pendingAddedEndIndex, e.AddedChange.StartIndex + e.AddedChange.Count);
            }

            // Only the first event of a batch queues the flush, and it does so outside the lock.
            if (!_isEntriesUpdateScheduled)
            {
                _isEntriesUpdateScheduled = true;
                requiresUpdate = true;
            }
        }

        if (requiresUpdate)
        {
            MainThread.BeginInvokeOnMainThread(FlushPendingEntryChanges);
        }
    }

    /// <summary>
    /// Applies queued log source changes on the UI thread.
    /// </summary>
    private void FlushPendingEntryChanges()
    {
        bool requiresReset;
        int? addedStartIndex;
        int addedEndIndex;

        // Takes and clears the pending state in one locked step, so an event that arrives while
        // the rows are applied queues a fresh flush.
        lock (_entriesChangeGate)
        {
            if (_isDisposed)
            {
                return;
            }

            requiresReset = _pendingEntriesReset;
            addedStartIndex = _pendingAddedStartIndex;
            addedEndIndex = _pendingAddedEndIndex;
            _pendingEntriesReset = false;
            _pendingAddedStartIndex = null;
            _pendingAddedEndIndex = 0;
            _isEntriesUpdateScheduled = false;
        }

        if (requiresReset)
        {
            ReloadAll();
            return;
        }

        // A null start means only zero-count appends arrived, so there is nothing to do.
        if (addedStartIndex is null)
        {
            return;
        }

        ApplyAddedRows(addedStartIndex.Value, addedEndIndex);
    }

    /// <summary>
    /// Inserts newly appended rows without rebuilding the visible table.
    /// </summary>
    private void ApplyAddedRows(int addedStartIndex, int addedEndIndex)
    {
        var sourceCount = _logSource?.Count ?? 0;
        // Clamps to the source's current count. For example, start 10, end 18 and 16 source
        // entries give 6 rows.
        var insertedRowCount = Math.Min(addedEndIndex, sourceCount) - addedStartIndex;
        // Rows are inserted only when they extend the table exactly at its current end and are
        // within the batch limit; any other case reloads everything.
        if (insertedRowCount <= 0
            || addedStartIndex < 0
            || addedStartIndex >= sourceCount
            || _tableView.NumberOfRowsInSection(0) != addedStartIndex
            || insertedRowCount > MaximumIncrementalRowInsertCount)
        {
            ReloadAll();
            return;
        }

        var indexPaths = new NSIndexPath[insertedRowCount];
        for (var offset = 0; offset < insertedRowCount; offset++)
        {
            indexPaths[offset] = NSIndexPath.FromRowSection(addedStartIndex + offset, 0);
        }

        // If the batch update throws, the table is rebuilt with a full reload.
        try
        {
            _tableView.BeginUpdates();
            _tableView.InsertRows(indexPaths, UITableViewRowAnimation.None);
            _tableView.EndUpdates();
            // Without forceScroll this still follows the newest row when tracking latest, or the
            // selection when it changed.
            ApplyPosition();
        }
        catch
        {
            ReloadAll();
        }
    }

    /// <summary>
    /// Reloads the entire native log table from the current source.
    /// </summary>
    private void ReloadAll()
    {
        if (_tableView.Source is null)
        {
            return;
        }

        // The flag stays set until the next main-loop turn, so row reloads requested in the
        // meantime are skipped. ApplyPosition is told not to reload rows because ReloadData has
        // just done so.
        _isReloadingAllRows = true;
        _tableView.ReloadData();
        ApplyPosition(allowRowReload: false);
        MainThread.BeginInvokeOnMainThread(() => _isReloadingAllRows = false);
    }

    private void ThemingServiceOnThemeApplied(object? sender, ThemeAppliedEventArgs e)
    {
        EnsureOnMainThread(() =>
        {
            ApplyTheme();
            ReloadAll();
        });
    }

    private void ApplyTheme()
    {
        var theme = _themingService.CurrentTheme;
        _tableView.BackgroundColor = UIColor.Clear;
        _tableView.SeparatorColor = theme.Divider.ToUiColor();
        // Separators start 16 points in from the left edge.
        _tableView.SeparatorInset = new UIEdgeInsets(0, 16, 0, 0);
    }

    private void ApplyPosition(bool forceScroll = false, bool allowRowReload = true)
    {
        // The previously selected row is needed to decide which cells must be redrawn without
        // their highlight.
        var previousRow = _tableSource.SelectedRow;
        // The probe range's focus index takes precedence over the explicit position.
        var center = _probeRange?.FocusIndex ?? _position;
        var sourceCount = _logSource?.Count ?? 0;
        var tracksLatest = center is null
            && _scrollMode == LogScrollMode.TrackLatest
            && sourceCount > 0;

        // When no row is centered, tracking latest targets the last row. For example, 120 entries
        // give row 119.
        var requestedRow = tracksLatest ? sourceCount - 1 : center;
        // May call ReloadData itself; a false result blocks both scrolling and row reloads.
        var validRow = EnsureTableRowCountMatchesSource(sourceCount);
        var canRefreshRows = allowRowReload && !_isReloadingAllRows && validRow;

        // Updated before any row reload, so redrawn cells read the new selection.
        _tableSource.SelectedRow = center;

        // With nothing to show, only the old selection's row is redrawn to clear its highlight.
        if (requestedRow is null || _logSource is null || sourceCount == 0)
        {
            if (previousRow.HasValue && canRefreshRows)
            {
                ReloadRows(previousRow.Value);
            }

            return;
        }

        if (requestedRow.Value < 0 || requestedRow.Value >= sourceCount || !validRow)
        {
            return;
        }

        var indexPath = NSIndexPath.FromRowSection(requestedRow.Value, 0);
        // A probe range is centered in the view; latest-tracking and plain positions are aligned
        // to the bottom.
        var scrollPosition = _probeRange is null
            ? UITableViewScrollPosition.Bottom
            : UITableViewScrollPosition.Middle;

        // Scrolls without animation, and skips the scroll when the same row stays selected and no
        // scroll is forced.
        if (tracksLatest || forceScroll || !Equals(previousRow, center))
        {
            _tableView.ScrollToRow(indexPath, scrollPosition, false);
        }

        var rowsToRefresh = new List<NSIndexPath>();

        // The old row is redrawn unless it is still the center.
        if (previousRow is int previousRowValue && previousRowValue >= 0 && previousRowValue < sourceCount)
        {
            if (center is null || previousRowValue != center.Value)
            {
                rowsToRefresh.Add(NSIndexPath.FromRowSection(previousRowValue, 0));
            }
        }

        // The new center is redrawn when it differs from the old selection.
        if (center is int currentCenter && !Equals(previousRow, currentCenter))
        {
            rowsToRefresh.Add(NSIndexPath.FromRowSection(currentCenter, 0));
        }

        if (canRefreshRows && rowsToRefresh.Count > 0)
        {
            _tableView.ReloadRows(rowsToRefresh.ToArray(), UITableViewRowAnimation.None);
        }
    }

    private void RefreshRangeStyling(LogProbeRange? previousRange, LogProbeRange? currentRange)
    {
        var sourceCount = _logSource?.Count ?? 0;
        // Skips the work when the table is empty, mid full reload, or out of step with the source.
        if (sourceCount == 0 || _isReloadingAllRows || !EnsureTableRowCountMatchesSource(sourceCount))
        {
            return;
        }

        // A set removes the rows shared by the two ranges, so each row is reloaded only once.
        var rowsToRefresh = new HashSet<int>();
        AddRangeRows(rowsToRefresh, previousRange, sourceCount);
        AddRangeRows(rowsToRefresh, currentRange, sourceCount);

        if (rowsToRefresh.Count == 0)
        {
            return;
        }

        var indexPaths = rowsToRefresh
            .OrderBy(row => row)
            .Select(row => NSIndexPath.FromRowSection(row, 0))
            .ToArray();

        try
        {
            _tableView.ReloadRows(indexPaths, UITableViewRowAnimation.None);
        }
        catch
        {
            // If the row reload throws, the whole table is reloaded instead.
            _tableView.ReloadData();
        }
    }

    private void ReloadRows(params int[] rows)
    {
        var count = _logSource?.Count ?? 0;
        if (_isReloadingAllRows || !EnsureTableRowCountMatchesSource(count))
        {
            return;
        }

        // Drops out-of-range and duplicate indices before building the index paths.
        var indexPaths = rows
            .Where(row => row >= 0 && row < count)
            .Distinct()
            .Select(row => NSIndexPath.FromRowSection(row, 0))
            .ToArray();

        if (indexPaths.Length == 0)
        {
            return;
        }

        try
        {
            _tableView.ReloadRows(indexPaths, UITableViewRowAnimation.None);
        }
        catch
        {
            _tableView.ReloadData();
        }
    }

    /// <summary>
    /// Returns whether section 0 has the expected row count, calling ReloadData once to resync if
    /// it does not. It returns false when no data source is attached.
    /// </summary>
    private bool EnsureTableRowCountMatchesSource(int expectedCount)
    {
        if (_tableView.Source is null)
        {
            return false;
        }

        if (_tableView.NumberOfRowsInSection(0) == expectedCount)
        {
            return true;
        }

        _tableView.ReloadData();
        return _tableView.NumberOfRowsInSection(0) == expectedCount;
    }

    private void ClearPendingEntryChanges()
    {
        lock (_entriesChangeGate)
        {
            _pendingEntriesReset = false;
            _pendingAddedStartIndex = null;
            _pendingAddedEndIndex = 0;
            _isEntriesUpdateScheduled = false;
        }
    }

    /// <summary>
    /// Adds each index of the inclusive range, clamped to the table. For example, range -3..50 with
    /// 20 rows adds rows 0 to 19. An empty table or a start past the end adds nothing.
    /// </summary>
    private static void AddRangeRows(ISet<int> rows, LogProbeRange? range, int count)
    {
        if (range is null)
        {
            return;
        }

        var start = Math.Max(0, range.StartIndex);
        var end = Math.Min(count - 1, range.EndIndex);
        for (var row = start; row <= end; row++)
        {
            rows.Add(row);
        }
    }

    /// <summary>
    /// Runs the action inline on the main thread; from any other thread it queues the action and
    /// returns before it runs.
    /// </summary>
    private static void EnsureOnMainThread(Action action)
    {
        if (MainThread.IsMainThread)
        {
            action();
            return;
        }

        MainThread.BeginInvokeOnMainThread(action);
    }

    /// <summary>
    /// Detaches table event handlers before the native view is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Marks the view disposed and clears pending work under the lock, so a flush already
            // queued returns without touching the table.
            lock (_entriesChangeGate)
            {
                _isDisposed = true;
                _pendingEntriesReset = false;
                _pendingAddedStartIndex = null;
                _pendingAddedEndIndex = 0;
                _isEntriesUpdateScheduled = false;
            }

            if (_logSource is not null)
            {
                _logSource.EntriesChanged -= OnEntriesChanged;
                _logSource = null;
            }

            // Unsubscribes from the theming service, which would otherwise keep calling into this
            // view.
            _themingService.ThemeApplied -= ThemingServiceOnThemeApplied;
        }

        base.Dispose(disposing);
    }
}
