/*
 * Event data that carries one session attachment view model to its handlers.
 */
namespace Melreto.Studio.Controls;

internal sealed class DashboardSessionAttachmentRequestedEventArgs(Melreto.Studio.ViewModels.SessionAttachmentViewModel attachment) : System.EventArgs
{
    public Melreto.Studio.ViewModels.SessionAttachmentViewModel Attachment
    {
        get;
    } = attachment ?? throw new System.ArgumentNullException(nameof(attachment));
}
