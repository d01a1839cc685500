/*
 * Wraps a session for the breakdown sheet and builds the item list once in the constructor.
 * Subtitle, TotalDisplay and Summary re-read the session each time they are read.
 */
using System.Collections.Generic;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages;

internal sealed class SessionArchiveBreakdownSheetViewModel
{
    public SessionArchiveBreakdownSheetViewModel(SessionViewModel session)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Items = Session.BuildSessionArchiveBreakdownItems();
    }

    public SessionViewModel Session { get; }

    public IReadOnlyList<SessionArchiveBreakdownItemViewModel> Items { get; }

    public string Subtitle =>
        Session.TabTitle + " - " + ArchiveSizeDisplay + " on disk";

    public string TotalDisplay => ArchiveSizeDisplay;

    /// <summary>
    /// With one item this yields "1 storage group in &lt;folder&gt;", and with three it yields "3
    /// storage groups in &lt;folder&gt;".
    /// </summary>
    public string Summary =>
        Items.Count == 0
            ? "The local session folder is empty or unavailable."
            : $"{Items.Count} storage group{(Items.Count == 1 ? string.Empty : "s")} in {Session.SessionFolderPath}";

    /// <summary>
    /// Subtitle and TotalDisplay both show this one formatted cache size.
    /// </summary>
    private string ArchiveSizeDisplay =>
        SessionCleanupPolicy.FormatByteSize(Session.CacheSizeBytes, true);
}
