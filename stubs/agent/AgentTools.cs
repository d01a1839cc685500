// Stand-in for a device app with the Melreto agent: its remote tools over the sandbox folders,
// the SQLite files in them and the files it offers as artifacts.
using System.Text;
using System.Text.Json.Nodes;
using Melreto.Tools.Database;
using Microsoft.Data.Sqlite;

namespace Melreto.Agent;

internal sealed class ToolException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

internal sealed record ToolResult(JsonNode Result, string Message);

internal sealed record ToolDefinition(
    string Id,
    string Name,
    string Description,
    string Category,
    string Scope,
    string Keywords,
    JsonObject ArgumentsSchema,
    JsonObject ResultSchema,
    Func<JsonObject, Task<ToolResult>> Handler);

internal sealed partial class AgentTools
{
    private const int DefaultChunkBytes = 512 * 1024;
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");
    private readonly AgentOptions options;
    private readonly Dictionary<string, ToolDefinition> tools = new(StringComparer.Ordinal);

    public AgentTools(AgentOptions options)
    {
        this.options = options;
        Tree = new VisualTreeDocument(options.TreePath);
        AddSandboxTools();
        AddDataTools();
        AddArtifactTools();
        AddVisualTreeTools();
    }

    /// <summary>Sends an envelope on the session link (set by the link once it is connected).</summary>
    public Func<string, JsonObject, Task> SendToSession { get; set; } = (_, _) => Task.CompletedTask;

    public VisualTreeDocument Tree { get; }

    public JsonObject CreateCatalog()
        => new()
        {
            ["tools"] = new JsonArray(tools.Values.Select(tool => (JsonNode)new JsonObject
            {
                ["id"] = tool.Id,
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["category"] = tool.Category,
                ["scope"] = tool.Scope,
                ["keywords"] = tool.Keywords,
                ["argumentsSchema"] = tool.ArgumentsSchema.DeepClone(),
                ["resultSchema"] = tool.ResultSchema.DeepClone()
            }).ToArray()),
            ["guard"] = new JsonObject
            {
                ["policy"] = "development",
                ["allowsWrites"] = true,
                ["roots"] = new JsonArray(options.Roots.Select(root => (JsonNode)root.Alias).ToArray())
            }
        };

    /// <summary>Runs a tool; the answer is ("tool.result", {toolId, message, result}) or ("tool.error", {toolId, code, message}).</summary>
    public async Task<(string Type, JsonObject Payload)> InvokeAsync(string toolId, JsonObject arguments)
    {
        try
        {
            if (!tools.TryGetValue(toolId, out var tool))
            {
                throw new ToolException("unknown_tool", $"This app does not expose '{toolId}'.");
            }

            var result = await tool.Handler(arguments);
            return ("tool.result", new JsonObject { ["toolId"] = toolId, ["message"] = result.Message, ["result"] = result.Result });
        }
        catch (Exception ex) when (ex is ToolException or IOException or UnauthorizedAccessException or SqliteException or FormatException or InvalidOperationException)
        {
            return ("tool.error", new JsonObject
            {
                ["toolId"] = toolId,
                ["code"] = ex is ToolException toolException ? toolException.Code : "failed",
                ["message"] = ex.Message
            });
        }
    }

    private void Add(string id, string name, string description, string category, string scope, string keywords,
        JsonObject argumentsSchema, JsonObject resultSchema, Func<JsonObject, Task<ToolResult>> handler)
        => tools[id] = new ToolDefinition(id, name, description, category, scope, keywords, argumentsSchema, resultSchema, handler);

    private void Add(string id, string name, string description, string category, string scope, string keywords,
        JsonObject argumentsSchema, JsonObject resultSchema, Func<JsonObject, ToolResult> handler)
        => Add(id, name, description, category, scope, keywords, argumentsSchema, resultSchema, arguments => Task.FromResult(handler(arguments)));

    /// <summary>An object schema from "name:type" entries; a leading '*' marks a required property.</summary>
    private static JsonObject Schema(params string[] properties)
    {
        var props = new JsonObject();
        var required = new JsonArray();
        foreach (var entry in properties)
        {
            var isRequired = entry.StartsWith('*');
            var parts = entry.TrimStart('*').Split(':');
            props[parts[0]] = new JsonObject { ["type"] = parts[1] };
            if (isRequired)
            {
                required.Add(parts[0]);
            }
        }

        return new JsonObject { ["type"] = "object", ["properties"] = props, ["required"] = required };
    }

    private static string Text(JsonObject arguments, string name, string fallback = "")
        => arguments[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : fallback;

    private static long Number(JsonObject arguments, string name, long fallback)
        => arguments[name] is JsonValue value && (value.TryGetValue<long>(out var number) || long.TryParse(value.ToString(), out number)) ? number : fallback;

    private static bool Flag(JsonObject arguments, string name, bool fallback = false)
        => arguments[name] is JsonValue value && (value.TryGetValue<bool>(out var flag) || bool.TryParse(value.ToString(), out flag)) ? flag : fallback;

    private (string Alias, string Path) ResolveRoot(string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
        {
            return options.Roots[0];
        }

        foreach (var root in options.Roots)
        {
            if (string.Equals(root.Alias, alias.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }
        }

        throw new ToolException("unknown_root", $"Unknown root '{alias}'. Roots: {string.Join(", ", options.Roots.Select(root => root.Alias))}.");
    }

    private static string ResolveInside(string rootPath, string relativePath)
    {
        var full = Path.GetFullPath(Path.Combine(rootPath, relativePath.Replace('\\', '/').TrimStart('/')));
        if (!string.Equals(full, rootPath, StringComparison.Ordinal) && !full.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ToolException("outside_root", $"'{relativePath}' is outside the sandbox root.");
        }

        return full;
    }

    private static string RelativeTo(string rootPath, string fullPath)
    {
        var relative = Path.GetRelativePath(rootPath, fullPath).Replace('\\', '/');
        return relative == "." ? string.Empty : relative;
    }

    private static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".txt" or ".log" => "text/plain",
        ".json" => "application/json",
        ".xml" => "application/xml",
        ".csv" => "text/csv",
        ".html" or ".htm" => "text/html",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".db" or ".sqlite" or ".sqlite3" => "application/vnd.sqlite3",
        _ => "application/octet-stream"
    };

    private JsonObject CreateEntry(string alias, string rootPath, FileSystemInfo info)
        => new()
        {
            ["name"] = info.Name,
            ["relativePath"] = RelativeTo(rootPath, info.FullName),
            ["rootAlias"] = alias,
            ["kind"] = info is DirectoryInfo ? "directory" : "file",
            ["sizeBytes"] = info is FileInfo file ? file.Length : 0,
            ["fileExtension"] = info is FileInfo ? info.Extension.TrimStart('.') : string.Empty,
            ["mimeType"] = info is FileInfo ? MimeType(info.Name) : "inode/directory",
            ["lastModifiedUtc"] = info.LastWriteTimeUtc.ToString("O")
        };

    private static string FileVersion(FileInfo file) => $"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}";

    private void AddSandboxTools()
    {
        Add("files.list_directory", "List directory", "Lists the entries of a folder in the app sandbox.", "Files", "sandbox",
            "files, folders, sandbox, browse",
            Schema("root:string", "path:string", "includeHidden:boolean", "recursive:boolean", "maxDepth:integer", "maxEntries:integer"),
            Schema("rootAlias:string", "relativePath:string", "availableRoots:array", "entries:array", "truncated:boolean"),
            arguments =>
            {
                var (alias, rootPath) = ResolveRoot(Text(arguments, "root"));
                var directory = new DirectoryInfo(ResolveInside(rootPath, Text(arguments, "path")));
                if (!directory.Exists)
                {
                    throw new ToolException("not_found", $"The folder '{Text(arguments, "path")}' does not exist.");
                }

                var includeHidden = Flag(arguments, "includeHidden");
                var maxDepth = Flag(arguments, "recursive") ? Math.Max(1, Number(arguments, "maxDepth", 16)) : 1;
                var maxEntries = Math.Max(1, Number(arguments, "maxEntries", 500));
                var entries = new JsonArray();
                var truncated = false;
                void Walk(DirectoryInfo folder, long depth)
                {
                    foreach (var info in folder.EnumerateFileSystemInfos().OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!includeHidden && info.Name.StartsWith('.'))
                        {
                            continue;
                        }

                        if (entries.Count >= maxEntries)
                        {
                            truncated = true;
                            return;
                        }

                        entries.Add(CreateEntry(alias, rootPath, info));
                        if (info is DirectoryInfo child && depth < maxDepth)
                        {
                            Walk(child, depth + 1);
                        }
                    }
                }

                Walk(directory, 1);
                return new ToolResult(new JsonObject
                {
                    ["rootAlias"] = alias,
                    ["relativePath"] = RelativeTo(rootPath, directory.FullName),
                    ["availableRoots"] = new JsonArray(options.Roots.Select(root => (JsonNode)new JsonObject { ["alias"] = root.Alias, ["path"] = root.Path }).ToArray()),
                    ["entries"] = entries,
                    ["truncated"] = truncated
                }, $"Listed {entries.Count} item(s).");
            });

        Add("files.download_file", "Download file", "Reads a chunk of a sandbox file; pass expectedVersion to refuse a file that changed between chunks.",
            "Files", "sandbox", "files, download, pull, read",
            Schema("root:string", "*path:string", "offsetBytes:integer", "maxBytes:integer", "encoding:string", "expectedVersion:string"),
            Schema("version:string", "sizeBytes:integer", "base64:string", "text:string", "hasMore:boolean", "nextOffsetBytes:integer"),
            arguments =>
            {
                var (alias, rootPath) = ResolveRoot(Text(arguments, "root"));
                var file = new FileInfo(ResolveInside(rootPath, Text(arguments, "path")));
                if (!file.Exists)
                {
                    throw new ToolException("not_found", $"The file '{Text(arguments, "path")}' does not exist.");
                }

                var version = FileVersion(file);
                var expected = Text(arguments, "expectedVersion");
                if (expected.Length > 0 && expected != version)
                {
                    throw new ToolException("version_mismatch", $"{file.Name} changed during the download (version {version}, expected {expected}).");
                }

                var offset = Math.Clamp(Number(arguments, "offsetBytes", 0), 0, file.Length);
                var buffer = new byte[Math.Min(Math.Clamp(Number(arguments, "maxBytes", DefaultChunkBytes), 1, 4 * DefaultChunkBytes), file.Length - offset)];
                using (var stream = file.OpenRead())
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    stream.ReadExactly(buffer);
                }

                var next = offset + buffer.Length;
                var result = new JsonObject
                {
                    ["rootAlias"] = alias,
                    ["relativePath"] = RelativeTo(rootPath, file.FullName),
                    ["name"] = file.Name,
                    ["mimeType"] = MimeType(file.Name),
                    ["version"] = version,
                    ["sizeBytes"] = file.Length,
                    ["offsetBytes"] = offset,
                    ["bytesRead"] = buffer.Length,
                    ["hasMore"] = next < file.Length,
                    ["nextOffsetBytes"] = next
                };
                if (string.Equals(Text(arguments, "encoding", "base64"), "text", StringComparison.OrdinalIgnoreCase))
                {
                    result["text"] = Encoding.UTF8.GetString(buffer);
                }
                else
                {
                    result["base64"] = Convert.ToBase64String(buffer);
                }

                return new ToolResult(result, $"Read {buffer.Length} byte(s) of {file.Name}.");
            });

        Add("files.push_file", "Push file", "Writes a file into a sandbox folder from base64 chunks sent in order (offsetBytes, hasMore).",
            "Files", "sandbox", "files, upload, push, write",
            Schema("root:string", "path:string", "*fileName:string", "*base64:string", "offsetBytes:integer", "hasMore:boolean", "overwrite:boolean", "createDirectory:boolean"),
            Schema("rootAlias:string", "relativePath:string", "sizeBytes:integer", "complete:boolean"),
            arguments =>
            {
                var (alias, rootPath) = ResolveRoot(Text(arguments, "root"));
                var fileName = Text(arguments, "fileName");
                if (fileName.Length == 0 || fileName != Path.GetFileName(fileName))
                {
                    throw new ToolException("invalid_name", $"'{fileName}' is not a file name.");
                }

                var directory = ResolveInside(rootPath, Text(arguments, "path"));
                var target = ResolveInside(rootPath, Path.Combine(RelativeTo(rootPath, directory), fileName));
                var partPath = target + ".melreto-part";
                var offset = Number(arguments, "offsetBytes", 0);
                if (offset == 0)
                {
                    if (!Directory.Exists(directory))
                    {
                        if (!Flag(arguments, "createDirectory"))
                        {
                            throw new ToolException("not_found", $"The folder '{Text(arguments, "path")}' does not exist.");
                        }

                        Directory.CreateDirectory(directory);
                    }

                    if (File.Exists(target) && !Flag(arguments, "overwrite"))
                    {
                        throw new ToolException("exists", $"{fileName} already exists; pass overwrite to replace it.");
                    }

                    File.WriteAllBytes(partPath, []);
                }
                else if (!File.Exists(partPath) || new FileInfo(partPath).Length != offset)
                {
                    throw new ToolException("out_of_order", $"The chunk at offset {offset} does not follow what was received of {fileName}.");
                }

                using (var stream = new FileStream(partPath, FileMode.Append))
                {
                    stream.Write(Convert.FromBase64String(Text(arguments, "base64")));
                }

                var size = new FileInfo(partPath).Length;
                var complete = !Flag(arguments, "hasMore");
                if (complete)
                {
                    File.Move(partPath, target, overwrite: true);
                }

                return new ToolResult(new JsonObject
                {
                    ["rootAlias"] = alias,
                    ["relativePath"] = RelativeTo(rootPath, target),
                    ["sizeBytes"] = size,
                    ["complete"] = complete
                }, complete ? $"Pushed {fileName} ({size} bytes) to {alias}/{RelativeTo(rootPath, directory)}." : $"Received {size} bytes of {fileName}.");
            });
    }

    private string ResolveDatabase(string path)
    {
        if (path.Length == 0)
        {
            throw new ToolException("invalid_path", "Pass the path of a database.");
        }

        var full = Path.IsPathRooted(path)
            ? options.Roots.Select(root => ResolveInsideOrNull(root.Path, path)).FirstOrDefault(found => found is not null)
                ?? throw new ToolException("outside_root", $"'{path}' is outside the sandbox roots.")
            : ResolveInside(options.Roots[0].Path, path);
        return File.Exists(full) ? full : throw new ToolException("not_found", $"The database '{path}' does not exist.");
    }

    private static string? ResolveInsideOrNull(string rootPath, string path)
    {
        try
        {
            return ResolveInside(rootPath, Path.GetRelativePath(rootPath, path));
        }
        catch (ToolException)
        {
            return null;
        }
    }

    private static SqliteConnection OpenDatabase(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static bool IsSqliteFile(FileInfo file)
    {
        if (file.Length < SqliteHeader.Length)
        {
            return false;
        }

        var header = new byte[SqliteHeader.Length];
        using var stream = file.OpenRead();
        stream.ReadExactly(header);
        return header.AsSpan().SequenceEqual(SqliteHeader);
    }

    private static JsonNode? ToJson(object value) => value switch
    {
        DBNull => null,
        byte[] bytes => Convert.ToBase64String(bytes),
        long number => number,
        double number => number,
        _ => value.ToString()
    };

    private void AddDataTools()
    {
        Add(DatabaseToolIds.ListDatabases, "List databases", "Finds the SQLite databases in the app sandbox by their file header.", "Data", "sqlite",
            "sqlite, database, stores",
            Schema("includeSystemStores:boolean", "maxResults:integer"),
            Schema("databases:array", "truncated:boolean"),
            arguments =>
            {
                var includeSystem = Flag(arguments, "includeSystemStores");
                var maxResults = Math.Max(1, Number(arguments, "maxResults", 200));
                var databases = new JsonArray();
                var truncated = false;
                foreach (var (alias, rootPath) in options.Roots)
                {
                    foreach (var file in new DirectoryInfo(rootPath).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        var relative = RelativeTo(rootPath, file.FullName);
                        // Hidden files and folders hold the app's own system stores.
                        if (!includeSystem && relative.Split('/').Any(part => part.StartsWith('.')) || !IsSqliteFile(file))
                        {
                            continue;
                        }

                        if (databases.Count >= maxResults)
                        {
                            truncated = true;
                            break;
                        }

                        databases.Add(new JsonObject
                        {
                            ["name"] = file.Name,
                            ["path"] = file.FullName,
                            ["relativePath"] = relative,
                            ["rootAlias"] = alias,
                            ["sizeBytes"] = file.Length,
                            ["lastModifiedUtc"] = file.LastWriteTimeUtc.ToString("O")
                        });
                    }
                }

                return new ToolResult(new JsonObject { ["databases"] = databases, ["truncated"] = truncated }, $"Found {databases.Count} database(s).");
            });

        Add(DatabaseToolIds.DescribeSchema, "Describe schema", "Lists the tables and views of a SQLite database with their columns.", "Data", "sqlite",
            "sqlite, schema, tables, columns",
            Schema("*path:string"),
            Schema("path:string", "tables:array"),
            arguments =>
            {
                var path = ResolveDatabase(Text(arguments, "path"));
                using var connection = OpenDatabase(path);
                var tables = new JsonArray();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "select type, name, sql from sqlite_master where type in ('table', 'view') and name not like 'sqlite_%' order by name";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        tables.Add(new JsonObject { ["type"] = reader.GetString(0), ["name"] = reader.GetString(1), ["sql"] = reader.IsDBNull(2) ? null : reader.GetString(2) });
                    }
                }

                foreach (var table in tables.OfType<JsonObject>())
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "select name, type, \"notnull\", dflt_value, pk from pragma_table_info($table)";
                    command.Parameters.AddWithValue("$table", table["name"]!.GetValue<string>());
                    using var reader = command.ExecuteReader();
                    var columns = new JsonArray();
                    while (reader.Read())
                    {
                        columns.Add(new JsonObject
                        {
                            ["name"] = reader.GetString(0),
                            ["type"] = reader.GetString(1),
                            ["notNull"] = reader.GetInt64(2) != 0,
                            ["defaultValue"] = ToJson(reader.GetValue(3)),
                            ["primaryKey"] = reader.GetInt64(4) != 0
                        });
                    }

                    table["columns"] = columns;
                }

                return new ToolResult(new JsonObject { ["path"] = path, ["tables"] = tables }, $"Described {tables.Count} table/view item(s).");
            });

        Add(DatabaseToolIds.Query, "Query database", "Runs SQL on a SQLite database in the sandbox and returns up to maxRows rows.", "Data", "sqlite",
            "sqlite, sql, query, rows",
            Schema("*path:string", "*sql:string", "maxRows:integer"),
            Schema("columns:array", "rows:array", "rowCount:integer", "truncated:boolean", "recordsAffected:integer"),
            arguments =>
            {
                var path = ResolveDatabase(Text(arguments, "path"));
                var maxRows = Math.Clamp(Number(arguments, "maxRows", 100), 1, 10_000);
                using var connection = OpenDatabase(path);
                using var command = connection.CreateCommand();
                command.CommandText = Text(arguments, "sql");
                var columns = new JsonArray();
                var rows = new JsonArray();
                var truncated = false;
                int recordsAffected;
                using (var reader = command.ExecuteReader())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }

                    while (reader.Read())
                    {
                        if (rows.Count >= maxRows)
                        {
                            truncated = true;
                            break;
                        }

                        var row = new JsonObject();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = ToJson(reader.GetValue(i));
                        }

                        rows.Add(row);
                    }

                    recordsAffected = reader.RecordsAffected;
                }

                return new ToolResult(new JsonObject
                {
                    ["path"] = path,
                    ["columns"] = columns,
                    ["rows"] = rows,
                    ["rowCount"] = rows.Count,
                    ["truncated"] = truncated,
                    ["recordsAffected"] = recordsAffected
                }, $"Returned {rows.Count} row(s).");
            });
    }

    private void AddArtifactTools()
    {
        const string providerId = "agent.files";
        Add("artifacts.query", "Query artifacts", "Lists the files this app offers as artifacts.", "Artifacts", "app",
            "artifacts, capture, export",
            Schema(),
            Schema("providers:array", "artifacts:array"),
            _ =>
            {
                var present = options.Artifacts.Where(File.Exists).Select(path => new FileInfo(path)).ToArray();
                var missing = options.Artifacts.Count - present.Length;
                var provider = new JsonObject
                {
                    ["id"] = providerId,
                    ["name"] = "Offered files",
                    ["description"] = "Files the app offers to the Studio.",
                    ["category"] = "files"
                };
                if (missing > 0)
                {
                    provider["error"] = $"{missing} offered file(s) are missing.";
                }

                var artifacts = present.Select(file => (JsonNode)new JsonObject
                {
                    ["providerId"] = providerId,
                    ["id"] = file.Name,
                    ["name"] = file.Name,
                    ["description"] = $"The file {file.Name}.",
                    ["kind"] = "file",
                    ["category"] = "files",
                    ["tags"] = new JsonArray(file.Extension.TrimStart('.')),
                    ["content"] = new JsonObject
                    {
                        ["supportedMimeTypes"] = new JsonArray(MimeType(file.Name)),
                        ["suggestedFileName"] = file.Name,
                        ["supportsText"] = MimeType(file.Name).StartsWith("text/") || MimeType(file.Name).EndsWith("json"),
                        ["supportsBinary"] = true,
                        ["estimatedSizeBytes"] = file.Length
                    },
                    ["metadata"] = new JsonObject { ["lastModifiedUtc"] = file.LastWriteTimeUtc.ToString("O") }
                }).ToArray();
                return new ToolResult(new JsonObject { ["providers"] = new JsonArray(provider), ["artifacts"] = new JsonArray(artifacts) }, $"Offering {artifacts.Length} artifact(s).");
            });

        Add("artifacts.request", "Request artifact", "Sends an offered file into the session timeline.", "Artifacts", "app",
            "artifacts, capture, send",
            Schema("*providerId:string", "*artifactId:string", "downloadId:string", "arguments:object"),
            Schema("downloadId:string", "artifact:object", "delivered:boolean"),
            async arguments =>
            {
                var artifactId = Text(arguments, "artifactId");
                var path = Text(arguments, "providerId") == providerId
                    ? options.Artifacts.FirstOrDefault(candidate => Path.GetFileName(candidate) == artifactId && File.Exists(candidate))
                    : null;
                if (path is null)
                {
                    throw new ToolException("not_found", $"No offered artifact '{artifactId}'.");
                }

                var bytes = await File.ReadAllBytesAsync(path);
                var downloadId = Text(arguments, "downloadId", $"agent-{Guid.NewGuid():N}");
                var artifact = new JsonObject { ["providerId"] = providerId, ["id"] = artifactId, ["name"] = artifactId, ["mimeType"] = MimeType(path), ["sizeBytes"] = bytes.Length };
                await SendToSession("session.artifact", new JsonObject
                {
                    ["downloadId"] = downloadId,
                    ["artifact"] = artifact.DeepClone(),
                    ["fileName"] = artifactId,
                    ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["base64"] = Convert.ToBase64String(bytes)
                });
                return new ToolResult(new JsonObject { ["downloadId"] = downloadId, ["artifact"] = artifact, ["delivered"] = true }, $"Sent {artifactId} ({bytes.Length} bytes) to the session.");
            });
    }
}
