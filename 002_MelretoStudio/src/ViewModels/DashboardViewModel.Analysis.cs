using Melreto.Host;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Hosted AI analysis of a session shared to a team: its options and runs, a new run, and archiving.
/// </summary>
internal sealed partial class DashboardViewModel
{
    /// <summary>
    /// Loads the hosted AI options and the runs of the session's cloud copy into the session.
    /// </summary>
    public async Task<OperationResult> LoadCloudAiReadStateAsync(SessionViewModel session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!Guid.TryParse(session.CloudSyncedSessionId, out var cloudSessionId) || cloudSessionId == Guid.Empty)
        {
            return OperationResult.Failure("Share this session to a team before running cloud AI analysis.");
        }

        session.BeginCloudAiLoading();
        try
        {
            var state = await sharedSessionCloudService.LoadSessionAiReadStateAsync(cloudSessionId);
            if (!state.IsSuccess)
            {
                session.SetCloudAiMessage(state.Message);
                return OperationResult.Failure(state.Message);
            }

            session.ApplyCloudAiReadState(state.Capabilities, state.Extractions);
            return OperationResult.Success($"Loaded {FormatCount(state.Extractions.Count, "analysis run")}.");
        }
        finally
        {
            session.EndCloudAiLoading();
        }
    }

    /// <summary>
    /// Creates a hosted AI run for the session, has the cloud run it, then reloads the runs.
    /// </summary>
    public async Task<OperationResult> RunCloudAiExtractionAsync(SessionViewModel session)
    {
        var loaded = await LoadCloudAiReadStateAsync(session);
        if (!loaded.IsSuccess)
        {
            return loaded;
        }

        if (!session.TryBuildCloudAiExtractionRequest(out var request, out var message))
        {
            session.SetCloudAiMessage(message);
            return OperationResult.Failure(message);
        }

        session.BeginCloudAiSubmitting();
        try
        {
            var created = await sharedSessionCloudService.CreateSessionAiExtractionAsync(request);
            if (!created.IsSuccess || created.Extraction is null)
            {
                session.SetCloudAiMessage(created.Message);
                return OperationResult.Failure(created.Message);
            }

            var invoked = await sharedSessionCloudService.InvokeSessionAiExtractionAsync(created.Extraction.Id);
            await LoadCloudAiReadStateAsync(session);
            session.SetCloudAiMessage(invoked.Message);
            return invoked.IsSuccess ? OperationResult.Success(invoked.Message) : OperationResult.Failure(invoked.Message);
        }
        finally
        {
            session.EndCloudAiSubmitting();
        }
    }

    /// <summary>
    /// Archives the run, or restores it when it is archived, then reloads the runs.
    /// </summary>
    public async Task<OperationResult> ArchiveCloudAiExtractionAsync(SessionViewModel session, SessionAiExtractionRunViewModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var result = await sharedSessionCloudService.ArchiveSessionAiExtractionAsync(run.Extraction.Id, !run.IsArchived);
        if (!result.IsSuccess)
        {
            return OperationResult.Failure(result.Message);
        }

        await LoadCloudAiReadStateAsync(session);
        return OperationResult.Success(result.Message);
    }
}
