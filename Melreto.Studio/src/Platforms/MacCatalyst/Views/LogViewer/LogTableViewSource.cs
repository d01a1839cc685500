/*
 * Supplies a single-section table whose rows map one-to-one onto indexes of an ILogSource. For
 * each row it configures a reused LogTableViewCell, and it offers a context menu for setting slice
 * boundaries and copying entries. SelectedRow, ProbeRange, TimeFormat and the log source are read
 * only when a cell is produced, so the table has to reload rows before changes to them become
 * visible.
 */
using Melreto.Studio.Controls;
using Melreto.Studio.Logs;

namespace Melreto.Studio.Platforms.MacCatalyst.Views.LogViewer;

internal sealed class LogTableViewSource : UIKit.UITableViewSource
{
    /// <summary>
    /// Every row is 30 points tall; GetHeightForRow returns this value regardless of content.
    /// </summary>
    public const float RowHeight = 30f;

    private readonly ILogTableEvents tableEvents;
    private ILogSource? logSource;

    public LogTableViewSource(ILogTableEvents tableEvents)
    {
        this.tableEvents = tableEvents;
    }

    public int? SelectedRow
    {
        get;
        set;
    }

    public LogProbeRange? ProbeRange
    {
        get;
        set;
    }

    public LogTimeFormat TimeFormat { get; set; } = LogTimeFormat.Local;

    public void SetLogSource(ILogSource logSource)
    {
        this.logSource = logSource;
    }

    public override nint NumberOfSections(UIKit.UITableView tableView)
    {
        return 1;
    }

    public override nint RowsInSection(UIKit.UITableView tableView, nint section)
    {
        // Reports zero rows until SetLogSource has been called.
        return logSource?.Count ?? 0;
    }

    public override nfloat GetHeightForRow(UIKit.UITableView tableView, Foundation.NSIndexPath indexPath)
    {
        return RowHeight;
    }

    public override UIKit.UITableViewCell GetCell(UIKit.UITableView tableView, Foundation.NSIndexPath indexPath)
    {
        // The cast requires the table to produce a LogTableViewCell for CellIdentifier; any other
        // cell class throws InvalidCastException.
        var cell = (LogTableViewCell)tableView.DequeueReusableCell(LogTableViewCell.CellIdentifier, indexPath);
        cell.LogTableEvents = tableEvents;
        // When there is no source or the lookup fails, the entry is null and the cell is shown
        // blank.
        var entry = logSource is not null && logSource.TryGetLogAt(indexPath.Row, out var currentEntry) ? currentEntry : null;
        // Without a source, the start time falls back to the current UTC time. A null SelectedRow
        // matches no row, so no row is marked selected.
        cell.Update(entry, TimeFormat, logSource?.StartUtc ?? DateTimeOffset.UtcNow, ProbeRange, indexPath.Row == SelectedRow);
        return cell;
    }

    public override UIKit.UIContextMenuConfiguration? GetContextMenuConfiguration(UIKit.UITableView tableView, Foundation.NSIndexPath indexPath, CoreGraphics.CGPoint point)
    {
        // Rows without a resolvable entry get no context menu.
        if (logSource is null || !logSource.TryGetLogAt(indexPath.Row, out var entry) || entry is null)
        {
            return null;
        }

        // The actions capture the entry found when the menu was requested, so they act on that
        // entry even if the row's contents change before an action is chosen.
        return UIKit.UIContextMenuConfiguration.Create(null, null, (suggestedActions) =>
        {
            return UIKit.UIMenu.Create(
            [
                UIKit.UIAction.Create(
                    "Set Slice Start Here",
                    null,
                    null,
                    _ => tableEvents.OnLogEntrySliceBoundaryRequested(entry, LogSliceBoundaryKind.Start)),
                UIKit.UIAction.Create(
                    "Set Slice End Here",
                    null,
                    null,
                    _ => tableEvents.OnLogEntrySliceBoundaryRequested(entry, LogSliceBoundaryKind.End)),
                UIKit.UIAction.Create(
                    "Copy Text",
                    null,
                    null,
                    _ => tableEvents.OnLogEntryCopyRequested(entry, LogEntryClipboardFormat.Text)),
                UIKit.UIAction.Create(
                    "Copy JSON",
                    null,
                    null,
                    _ => tableEvents.OnLogEntryCopyRequested(entry, LogEntryClipboardFormat.Json))
            ]);
        });
    }
}
