using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melreto.Studio.Preferences;

/// <summary>
/// Keeps every value in one JSON object file, read once at construction and rewritten whole on each
/// change.
/// </summary>
public sealed class FilePreferencesStore : IPreferencesStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly string filePath;
    private readonly Lock gate = new();
    private readonly JsonObject values;

    public FilePreferencesStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        this.filePath = filePath;
        values = Load(filePath);
    }

    public T Get<T>(string key, T defaultValue)
    {
        lock (gate)
        {
            if (!values.TryGetPropertyValue(key, out var node) || node is null)
            {
                return defaultValue;
            }

            try
            {
                return node.Deserialize<T>() ?? defaultValue;
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                return defaultValue;
            }
        }
    }

    public void Set<T>(string key, T value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (gate)
        {
            var node = JsonSerializer.SerializeToNode(value);
            if (node is null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = node;
            }

            // Written to a sibling file first, so a crash mid-write never leaves a truncated file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            var temporaryPath = filePath + ".tmp";
            File.WriteAllText(temporaryPath, values.ToJsonString(WriteOptions));
            File.Move(temporaryPath, filePath, overwrite: true);
        }
    }

    /// <summary>
    /// A missing or unreadable file starts an empty store; the next Set replaces it.
    /// </summary>
    private static JsonObject Load(string path)
    {
        try
        {
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject stored ? stored : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
