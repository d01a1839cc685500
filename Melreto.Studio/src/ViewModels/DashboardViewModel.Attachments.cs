/*
 * Three of the four methods bracket the cloud call with the session's matching Begin and End calls
 * inside a finally, so the busy state is cleared even if the call throws. Delete has no such
 * bracket. Load and Add need the session's CloudSyncedSessionId to parse as a Guid, while Download
 * and Delete work from the attachment alone. Every method maps the service result to an
 * OperationResult and changes the session view model only after a successful call. On failure,
 * Load and Add also write the message into the session; Download and Delete only return it.
 */
using Melreto.Host;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Attachments of a session shared to a team: list, add the drafted file, download to open, delete.
/// </summary>
internal sealed partial class DashboardViewModel
{
    public async Task<OperationResult> LoadSessionAttachmentsAsync(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // An unparsable or empty id returns the session's own access message without touching the
        // loading state.
        if (!Guid.TryParse(session.CloudSyncedSessionId, out var cloudSessionId) || cloudSessionId == Guid.Empty)
        {
            return OperationResult.Failure(session.AttachmentAccessMessage);
        }

        session.BeginAttachmentLoading();
        try
        {
            var result = await sharedSessionCloudService.LoadSessionAttachmentsAsync(cloudSessionId);
            if (!result.IsSuccess)
            {
                session.SetAttachmentMessage(result.Message);
                return OperationResult.Failure(result.Message);
            }

            // The session receives the attachments together with the limits reported by the
            // service.
            session.ApplySessionAttachments(result.Attachments, result.Limits);
            return OperationResult.Success($"Loaded {FormatCount(result.Attachments.Count, "attachment")}.");
        }
        finally
        {
            session.EndAttachmentLoading();
        }
    }

    /// <summary>
    /// Uploads the drafted file with its name and notes, then clears the draft.
    /// </summary>
    public async Task<OperationResult> AddSessionAttachmentAsync(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The failure text is the same whether the id or CanAddAttachment failed the check.
        if (!Guid.TryParse(session.CloudSyncedSessionId, out var cloudSessionId) || !session.CanAddAttachment)
        {
            return OperationResult.Failure("Choose a file for a session shared to a team.");
        }

        session.BeginAttachmentUploading();
        try
        {
            var result = await sharedSessionCloudService.UploadSessionAttachmentAsync(
                cloudSessionId, session.AttachmentDraftName, session.AttachmentDraftNotes, session.AttachmentDraftFilePath);
            // A reported success without an attachment is still treated as a failure and shows
            // result.Message.
            if (!result.IsSuccess || result.Attachment is null)
            {
                session.SetAttachmentMessage(result.Message);
                return OperationResult.Failure(result.Message);
            }

            session.AddSessionAttachment(result.Attachment);
            // The draft is cleared only after the attachment was added, so after a failure the
            // same draft can be uploaded again.
            session.ClearAttachmentDraft();
            return OperationResult.Success($"Added attachment {result.Attachment.Name}.");
        }
        finally
        {
            session.EndAttachmentUploading();
        }
    }

    /// <summary>
    /// Downloads the attachment into the temporary folder; the result's message is its path.
    /// </summary>
    public async Task<OperationResult> DownloadSessionAttachmentAsync(SessionViewModel session, SessionAttachmentViewModel attachment)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(attachment);
        // Id in "N" format is 32 hex digits without hyphens, which gives each attachment its own
        // folder, so files with the same name do not collide. GetFileName keeps only the last
        // segment: "../x/report.pdf" becomes "report.pdf".
        var filePath = Path.Combine(Path.GetTempPath(), "melreto-attachments", attachment.Id.ToString("N"), Path.GetFileName(attachment.OriginalFileName));
        session.BeginAttachmentOpening();
        try
        {
            var result = await sharedSessionCloudService.DownloadSessionAttachmentAsync(attachment.Attachment, filePath);
            // On success the message is the FilePath the service reports.
            return result.IsSuccess ? OperationResult.Success(result.FilePath) : OperationResult.Failure(result.Message);
        }
        finally
        {
            session.EndAttachmentOpening();
        }
    }

    public async Task<OperationResult> DeleteSessionAttachmentAsync(SessionViewModel session, SessionAttachmentViewModel attachment)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(attachment);
        var result = await sharedSessionCloudService.DeleteSessionAttachmentAsync(attachment.Attachment);
        if (!result.IsSuccess)
        {
            return OperationResult.Failure(result.Message);
        }

        // The attachment is removed locally only after the cloud delete succeeded, so after a
        // failure the list still shows it.
        session.RemoveSessionAttachment(attachment.Id);
        return OperationResult.Success(result.Message);
    }
}
