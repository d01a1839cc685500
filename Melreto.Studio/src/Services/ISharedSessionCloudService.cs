/*
 * Declares the team cloud calls: loading teams, team app sync state and saves, pairing
 * configuration records, shared session list, archive, delete, upload and download, attachments,
 * and AI extraction runs. Every method returns a task of its own result type and takes a
 * cancellation token, so a caller reads outcomes from result objects.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface ISharedSessionCloudService
{
    Task<SharedSessionTeamLoadResult> LoadTeamsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Here team is nullable, while the save and pairing calls require a team, so a sync state load
    /// can be requested without one.
    /// </summary>
    Task<TeamAppSyncStateLoadResult> LoadTeamAppSyncStateAsync(
        SharedSessionTeam? team,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// existingApp is nullable but app is not, so a save can be made with no existing cloud profile
    /// to pass.
    /// </summary>
    Task<TeamAppSaveResult> SaveTeamAppAsync(
        SharedSessionTeam team,
        TeamAppCloudProfile? existingApp,
        global::KnownAppDefinition app,
        CancellationToken cancellationToken = default);

    Task<TeamPairingConfigSaveResult> CreateTeamPairingRequestAsync(
        SharedSessionTeam team,
        TeamAppCloudProfile teamApp,
        string requestedDuration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The configuration document is passed as a System.Text.Json JsonNode tree, together with a
    /// compact code and issue and expiry times as DateTimeOffset values.
    /// </summary>
    Task<TeamPairingConfigSaveResult> MarkTeamPairingConfigIssuedAsync(
        TeamPairingConfigCloudProfile pairingConfig,
        string configId,
        System.Text.Json.Nodes.JsonNode configDocument,
        string compactCode,
        System.DateTimeOffset issuedAtUtc,
        System.DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This call records a failure message against a pairing configuration record and returns the
    /// same result type as the issued and create calls.
    /// </summary>
    Task<TeamPairingConfigSaveResult> MarkTeamPairingConfigFailedAsync(
        TeamPairingConfigCloudProfile pairingConfig,
        string failureMessage,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The cancellation token comes before includeArchived, which defaults to false. To pass
    /// includeArchived by position a caller must also supply a token, or else use a named argument.
    /// </summary>
    Task<SharedSessionListResult> LoadSessionsAsync(
        SharedSessionTeam team,
        string search,
        CancellationToken cancellationToken = default,
        bool includeArchived = false);

    /// <summary>
    /// sharedSessionId and teamId are nullable Guids, so a caller can leave either out, and
    /// includeArchived again follows the token.
    /// </summary>
    Task<SharedSessionListResult> FindSessionsAsync(
        System.Guid? sharedSessionId,
        string sourceSessionId,
        System.Guid? teamId,
        CancellationToken cancellationToken = default,
        bool includeArchived = false);

    /// <summary>
    /// One method covers both directions, with shouldArchive choosing between them; it uses the
    /// same operation result type as DeleteSessionAsync.
    /// </summary>
    Task<SharedSessionOperationResult> ArchiveSessionAsync(
        SharedSessionSummary session,
        bool shouldArchive,
        CancellationToken cancellationToken = default);

    Task<SharedSessionOperationResult> DeleteSessionAsync(
        SharedSessionSummary session,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload and the next differ only in the type of session. A bare null session argument
    /// matches both and does not compile. accessStatus, the token and sessionRowId are all
    /// optional, and the token comes before sessionRowId.
    /// </summary>
    Task<SharedSessionUploadResult> UploadSessionStreamAsync(
        SharedSessionTeam team,
        Melreto.Studio.ViewModels.SessionViewModel session,
        string archiveFilePath,
        string accessStatus = null,
        CancellationToken cancellationToken = default,
        System.Guid sessionRowId = default);

    Task<SharedSessionUploadResult> UploadSessionStreamAsync(
        SharedSessionTeam team,
        global::AppSessionSnapshot session,
        string archiveFilePath,
        string accessStatus = null,
        CancellationToken cancellationToken = default,
        System.Guid sessionRowId = default);

    /// <summary>
    /// Download progress is reported through an optional
    /// IProgress&lt;SharedSessionDownloadProgress&gt;, which comes after the token.
    /// </summary>
    Task<SharedSessionDownloadResult> DownloadSessionStreamArchiveAsync(
        SharedSessionSummary session,
        string archiveFilePath,
        CancellationToken cancellationToken = default,
        System.IProgress<SharedSessionDownloadProgress> progress = null);

    Task<SharedSessionAttachmentListResult> LoadSessionAttachmentsAsync(
        System.Guid sessionId,
        CancellationToken cancellationToken = default);

    Task<SharedSessionAttachmentUploadResult> UploadSessionAttachmentAsync(
        System.Guid sessionId,
        string name,
        string notes,
        string filePath,
        CancellationToken cancellationToken = default);

    Task<SharedSessionAttachmentDownloadResult> DownloadSessionAttachmentAsync(
        SharedSessionAttachment attachment,
        string filePath,
        CancellationToken cancellationToken = default);

    Task<SessionAiOperationResult> DeleteSessionAttachmentAsync(
        SharedSessionAttachment attachment,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// forceRefresh is optional and comes after the token, so setting it needs a token or a named
    /// argument.
    /// </summary>
    Task<SessionAiReadStateLoadResult> LoadSessionAiReadStateAsync(
        System.Guid sessionId,
        CancellationToken cancellationToken = default,
        bool forceRefresh = false);

    Task<SessionAiExtractionCreateResult> CreateSessionAiExtractionAsync(
        CreateSessionAiExtractionRequest request,
        CancellationToken cancellationToken = default);

    Task<SessionAiOperationResult> InvokeSessionAiExtractionAsync(
        System.Guid runId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archiving an AI run uses the same shouldArchive pattern as ArchiveSessionAsync and returns a
    /// SessionAiOperationResult.
    /// </summary>
    Task<SessionAiOperationResult> ArchiveSessionAiExtractionAsync(
        System.Guid runId,
        bool shouldArchive,
        CancellationToken cancellationToken = default);
}
