using Melreto.Infrastructure;

/// <summary>
/// Where sessions lie on disk: <c>{captures root}/{appId}/{sessionId}/</c>, holding
/// <c>session.json</c>, <c>logs.json</c>, <c>images/</c> and the other session files.
/// </summary>
public static class SessionImageArtifactPath
{
    public static string ResolveSessionCapturesRootPath(IApplicationPaths applicationPaths)
    {
        ArgumentNullException.ThrowIfNull(applicationPaths);
        return Path.Combine(applicationPaths.ApplicationDataPath, "sessions");
    }

    /// <summary>
    /// Null when the root, app id or session id is blank.
    /// </summary>
    public static string? ResolveSessionDirectoryPath(string? sessionCapturesRootPath, string? appId, string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionCapturesRootPath) || string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        return Path.Combine(sessionCapturesRootPath, ToPathSegment(appId), ToPathSegment(sessionId));
    }

    /// <summary>
    /// The frame's file, <c>images/{FrameId}.{Format}</c>; empty when the session folder is unknown.
    /// </summary>
    public static string ResolveCapturedImagePath(string? sessionCapturesRootPath, string? appId, string? sessionId, SessionImageFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var directoryPath = ResolveSessionDirectoryPath(sessionCapturesRootPath, appId, sessionId);
        return directoryPath is null
            ? string.Empty
            : Path.Combine(directoryPath, ResolveImageRelativePath(frame));
    }

    internal static string ResolveImageRelativePath(SessionImageFrame frame) =>
        Path.Combine("images", ToPathSegment(frame.FrameId) + "." + ToExtension(frame.Format));

    /// <summary>
    /// Keeps a name inside its folder: path separators, invalid characters and a bare "." or ".."
    /// become '_'.
    /// </summary>
    internal static string ToPathSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var segment = new string(value.Trim().Select(ch => ch is '/' or '\\' || invalid.Contains(ch) ? '_' : ch).ToArray());
        return segment is "" or "." or ".." ? "_" : segment;
    }

    internal static string ToExtension(string? format)
    {
        var extension = string.IsNullOrWhiteSpace(format) ? "png" : format.Trim().TrimStart('.').ToLowerInvariant();
        return ToPathSegment(extension == "jpeg" ? "jpg" : extension);
    }
}

/// <summary>
/// The recorded app icon lies beside the session files as <c>app-icon.{Format}</c>.
/// </summary>
public static class SessionAppIconArtifactPath
{
    public static string ResolveSessionIconPath(string? sessionCapturesRootPath, string? appId, string? sessionId, SessionAppIcon appIcon)
    {
        ArgumentNullException.ThrowIfNull(appIcon);
        var directoryPath = SessionImageArtifactPath.ResolveSessionDirectoryPath(sessionCapturesRootPath, appId, sessionId);
        return directoryPath is null
            ? string.Empty
            : Path.Combine(directoryPath, ResolveIconFileName(appIcon));
    }

    internal static string ResolveIconFileName(SessionAppIcon appIcon) =>
        "app-icon." + SessionImageArtifactPath.ToExtension(appIcon.Format);
}

/// <summary>
/// Copies of snapshot parts that callers may change without touching the host's copy.
/// </summary>
public static class SessionSnapshotCloner
{
    public static System.Text.Json.Nodes.JsonObject? CloneCustomProperties(System.Text.Json.Nodes.JsonObject? customProperties) =>
        customProperties?.DeepClone().AsObject();
}
