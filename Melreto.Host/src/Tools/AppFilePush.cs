using System.Text.Json.Nodes;

namespace Melreto.Host;

/// <summary>A file on this machine to write into an app's sandbox folder.</summary>
public sealed record AppFilePushRequest(
    string LocalFilePath,
    string DirectoryPath,
    string? SandboxRoot,
    string? FileName,
    bool Overwrite,
    bool CreateDirectory);

/// <summary>
/// The MCP console's form of "files.push_file": the tool's own arguments (root, path, fileName,
/// overwrite, createDirectory) plus localFilePath, whose content the host sends in chunks.
/// </summary>
public static class AppFilePush
{
    public const string ToolId = "files.push_file";

    public static bool IsPushFileTool(string? toolId) => string.Equals(toolId?.Trim(), ToolId, StringComparison.Ordinal);

    /// <summary>
    /// The arguments to edit before a push; values already entered are kept, the file name follows
    /// the chosen file.
    /// </summary>
    public static JsonObject CreateStudioArgumentTemplate(string? localFilePath = null, JsonObject? existingArguments = null)
    {
        var template = new JsonObject
        {
            ["localFilePath"] = localFilePath ?? string.Empty,
            ["root"] = string.Empty,
            ["path"] = string.Empty,
            ["fileName"] = string.IsNullOrWhiteSpace(localFilePath) ? string.Empty : Path.GetFileName(localFilePath),
            ["overwrite"] = false,
            ["createDirectory"] = true
        };
        foreach (var name in new[] { "root", "path", "overwrite", "createDirectory" })
        {
            if (existingArguments?[name] is { } value)
            {
                template[name] = value.DeepClone();
            }
        }

        return template;
    }

    /// <summary>Reads the arguments; throws when localFilePath does not name an existing file.</summary>
    public static AppFilePushRequest CreateRequest(JsonObject arguments)
    {
        var localFilePath = Text(arguments, "localFilePath");
        if (localFilePath is null || !File.Exists(localFilePath))
        {
            throw new FileNotFoundException($"The local file '{localFilePath}' does not exist.");
        }

        return new AppFilePushRequest(
            localFilePath,
            Text(arguments, "path") ?? string.Empty,
            Text(arguments, "root"),
            Text(arguments, "fileName"),
            Flag(arguments, "overwrite", false),
            Flag(arguments, "createDirectory", true));
    }

    private static string? Text(JsonObject arguments, string name)
        => arguments[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    private static bool Flag(JsonObject arguments, string name, bool fallback)
        => arguments[name] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : fallback;
}
