/*
 * Tracks progress for long-running operations by id. GetOrCreate registers a state, producers
 * update it through the registry or the state itself, viewers read Snapshot and listen to Changed,
 * and Remove drops the entry. Ids are trimmed before each lookup, so " op " and "op" name the same
 * entry.
 */
using System.Collections.Concurrent;

namespace Melreto.Studio.Services;

/// <summary>
/// In-process progress records keyed by operation id; updates may come from any thread.
/// </summary>
internal sealed class OperationProgressRegistry : IOperationProgressRegistry
{
    private readonly ConcurrentDictionary<string, OperationProgressState> states = new(StringComparer.Ordinal);

    public OperationProgressState GetOrCreate(
        string operationId,
        string title,
        string statusText,
        int totalCount,
        Action? cancelAction = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        // For an id that already exists, the first state is returned and the new title, status,
        // total and cancel action are ignored.
        return states.GetOrAdd(operationId.Trim(), _ => new OperationProgressState(title, statusText, totalCount, cancelAction));
    }

    public bool TryGet(string operationId, out OperationProgressState state)
        => states.TryGetValue(operationId?.Trim() ?? string.Empty, out state!);

    public void Update(string operationId, string statusText, int completedCount, int totalCount)
    {
        // Updates for unknown or removed ids are dropped silently.
        if (TryGet(operationId, out var state))
        {
            state.Update(statusText, completedCount, totalCount);
        }
    }

    public void Remove(string operationId)
        => states.TryRemove(operationId?.Trim() ?? string.Empty, out _);
}

/// <summary>
/// One operation's progress. Changed is raised on the thread that made the change.
/// </summary>
internal sealed class OperationProgressState
{
    private readonly object gate = new();
    private readonly Action? cancelAction;
    private string statusText;
    private int completedCount;
    private int totalCount;
    private bool isCancellationRequested;

    public OperationProgressState(string title, string statusText, int totalCount, Action? cancelAction)
    {
        Title = string.IsNullOrWhiteSpace(title) ? "Working" : title.Trim();
        this.statusText = statusText ?? string.Empty;
        this.totalCount = totalCount;
        this.cancelAction = cancelAction;
    }

    public event EventHandler? Changed;

    public string Title { get; }

    public ProgressSnapshot Snapshot()
    {
        lock (gate)
        {
            // Read under the lock so the values belong together. CanCancel only tells whether a
            // cancel action was supplied.
            return new ProgressSnapshot(statusText, completedCount, totalCount, cancelAction is not null, isCancellationRequested);
        }
    }

    public void Update(string statusText, int completedCount, int totalCount)
    {
        lock (gate)
        {
            this.statusText = statusText ?? string.Empty;
            // Counts are stored as given, without clamping completed against total.
            this.completedCount = completedCount;
            this.totalCount = totalCount;
        }

        // Raised after the lock is released, so handlers run without holding gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Calls the cancel action once; later requests and operations without one do nothing.
    /// </summary>
    public void RequestCancel()
    {
        lock (gate)
        {
            if (cancelAction is null || isCancellationRequested)
            {
                return;
            }

            // The flag is set under the lock, so when two requests race, just one gets past the
            // check.
            isCancellationRequested = true;
        }

        // The action and the event both run outside the lock.
        cancelAction();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public readonly record struct ProgressSnapshot(
        string StatusText,
        int CompletedCount,
        int TotalCount,
        bool CanCancel,
        bool IsCancellationRequested);
}
