namespace Melreto.Studio.Pages.WorkspacePanels;

/// <summary>
/// Contract shared by sub-pages embedded into a workspace. The workspace is responsible
/// for invoking <see cref="Appearing"/> / <see cref="Disappearing"/> in response to
/// hosted-page lifecycle events so panels can start and stop background work.
/// </summary>
internal interface IPanelView
{
    /// <summary>
    /// Called by the workspace when the panel is shown; start background work here.
    /// </summary>
    void Appearing();
    /// <summary>
    /// Called when hidden; stop whatever Appearing started.
    /// </summary>
    void Disappearing();
}
