/*
 * Stores OperationProgressState entries keyed by operationId, with get-or-create, lookup, count
 * updates and removal.
 */
using System;

namespace Melreto.Studio.Services;

internal interface IOperationProgressRegistry
{
    /// <summary>
    /// title, statusText and totalCount are passed on every call, while cancelAction is optional.
    /// </summary>
    OperationProgressState GetOrCreate(
        string operationId,
        string title,
        string statusText,
        int totalCount,
        Action cancelAction = null);

    bool TryGet(string operationId, out OperationProgressState state);

    void Update(string operationId, string statusText, int completedCount, int totalCount);

    void Remove(string operationId);
}
