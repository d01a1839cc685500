/// <summary>
/// An app the Studio knows: registered by hand, seen through a pairing config or a session, or
/// synced from a team. <see cref="LastSeenUtc"/> is default when it was never seen.
/// </summary>
public sealed record KnownAppDefinition
{
    public required string AppId { get; init; }

    public required string Name { get; init; }

    public string IconGlyph { get; init; } = "\uE1E0";

    public string? IconImagePath { get; init; }

    public string? CodebasePath { get; init; }

    public string? SourceKind { get; init; }

    public string? SourceTeamId { get; init; }

    public string? SourceTeamName { get; init; }

    public DateTimeOffset LastSeenUtc { get; init; }
}

/// <summary>
/// The known apps, kept on disk; <see cref="Changed"/> fires after every change.
/// </summary>
public interface IKnownAppStore
{
    event EventHandler? Changed;

    IReadOnlyList<KnownAppDefinition> GetSnapshot();

    /// <summary>
    /// Adds the app or replaces the one with the same id.
    /// </summary>
    void Save(KnownAppDefinition app);

    /// <summary>
    /// Returns false when no app has that id.
    /// </summary>
    bool Remove(string appId);
}
