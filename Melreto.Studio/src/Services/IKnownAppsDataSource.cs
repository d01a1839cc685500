/*
 * Stores known app definitions by appId. It offers snapshot and TryGet reads, EnsureKnown, Save
 * and Remove writes, and a Changed event for subscribers.
 */
using System;
using System.Collections.Generic;

namespace Melreto.Studio.Services;

internal interface IKnownAppsDataSource
{
    event EventHandler Changed;

    IReadOnlyList<global::KnownAppDefinition> GetSnapshot();

    bool TryGet(string appId, out global::KnownAppDefinition app);

    /// <summary>
    /// Only appId and name are required here, and every other value defaults to null.
    /// </summary>
    void EnsureKnown(
        string appId,
        string name,
        DateTimeOffset? lastSeenUtc = null,
        string iconGlyph = null,
        string codebasePath = null,
        string sourceKind = null,
        string sourceTeamId = null,
        string sourceTeamName = null);

    void Save(
        string appId,
        string appName,
        string iconGlyph,
        string codebasePath,
        string iconImageSourcePath = null);

    /// <summary>
    /// Returns a bool rather than a result object, so the caller learns only true or false.
    /// </summary>
    bool Remove(string appId);
}
