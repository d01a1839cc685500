/*
 * Drives a database browser for a remote app entirely through named tool calls: it lists
 * databases, describes a database's schema, runs a SQL query and pulls a database file to a local
 * path in chunks. Each public operation first checks that the tool exists, then runs inside
 * RunBusyAsync, which flips the shared isBusy flag that every Can* property reads. Results are
 * parsed from JSON into the observable collections, and selection cascades: a refreshed list
 * selects its first database, which sets DatabasePath. A loaded schema selects its first table,
 * which rewrites Sql. HandleToolContextChanged wipes all of this when the target app changes.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Melreto.Host;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal sealed class DatabaseToolViewModel : BaseViewModel
{
    /// <summary>
    /// 524,288 bytes is 512 KiB per download request; it is also the step used to advance the
    /// offset when a response omits nextOffsetBytes.
    /// </summary>
    private const int DownloadChunkBytes = 524_288;
    private readonly ToolsViewModel tools;
    private readonly IStudioPickerService pickerService;
    private DatabaseInfoViewModel? selectedDatabase;
    private DatabaseTableViewModel? selectedTable;
    private string databasePath = string.Empty;
    /// <summary>
    /// The default query lists tables and views from sqlite_master; it is replaced whenever a table
    /// is selected.
    /// </summary>
    private string sql = "select name, type from sqlite_master where type in ('table', 'view') order by name";
    /// <summary>
    /// Sent as maxRows with data.query and also baked into the limit clause generated on table
    /// selection; changing it later does not rewrite Sql that was already generated.
    /// </summary>
    private int maxRows = 100;
    private bool includeSystemStores;
    /// <summary>
    /// Written only by RunBusyAsync; every Can* property reads it, so commands bound to them are
    /// disabled while an operation runs.
    /// </summary>
    private bool isBusy;
    private string status = "Refresh databases to discover SQLite stores inside the app sandbox.";
    private string columnsDisplay = string.Empty;

    public DatabaseToolViewModel(ToolsViewModel tools, IStudioPickerService pickerService)
    {
        this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        this.pickerService = pickerService ?? throw new ArgumentNullException(nameof(pickerService));
    }

    public ObservableCollection<DatabaseInfoViewModel> Databases { get; } = new();

    public ObservableCollection<DatabaseTableViewModel> Tables { get; } = new();

    public ObservableCollection<DatabaseResultRowViewModel> QueryRows { get; } = new();

    public DatabaseInfoViewModel? SelectedDatabase
    {
        get => selectedDatabase;
        set
        {
            if (Equals(selectedDatabase, value))
            {
                return;
            }

            if (!SetProperty(ref selectedDatabase, value, nameof(SelectedDatabase)))
            {
                return;
            }

            // IsSelected is matched by reference, so exactly the chosen instance is marked and all
            // others are cleared, including when value is null.
            foreach (var database in Databases)
            {
                database.IsSelected = ReferenceEquals(database, value);
            }

            // A null selection leaves DatabasePath unchanged, so describe and query keep targeting
            // the previous path.
            if (value is not null)
            {
                DatabasePath = value.Path;
            }

            OnPropertyChanged(nameof(HasSelectedDatabase));
            OnPropertyChanged(nameof(CanDescribeSchema));
            OnPropertyChanged(nameof(CanExecuteQuery));
            OnPropertyChanged(nameof(CanDownloadSelectedDatabase));
        }
    }

    public DatabaseTableViewModel? SelectedTable
    {
        get => selectedTable;
        set
        {
            if (Equals(selectedTable, value))
            {
                return;
            }

            if (!SetProperty(ref selectedTable, value, nameof(SelectedTable)))
            {
                return;
            }

            foreach (var table in Tables)
            {
                table.IsSelected = ReferenceEquals(table, value);
            }

            if (value is not null)
            {
                // The name is quoted as a SQL identifier with embedded double quotes doubled, e.g.
                // table my"t with MaxRows 100 gives select * from "my""t" limit 100.
                Sql = $"select * from \"{value.Name.Replace("\"", "\"\"", StringComparison.Ordinal)}\" limit {MaxRows}";
                OnPropertyChanged(nameof(Sql));
            }

            OnPropertyChanged(nameof(HasSelectedTable));
        }
    }

    public string DatabasePath
    {
        get => databasePath;
        set
        {
            if (!SetProperty(ref databasePath, value, nameof(DatabasePath)))
            {
                return;
            }

            OnPropertyChanged(nameof(CanDescribeSchema));
            OnPropertyChanged(nameof(CanExecuteQuery));
        }
    }

    public string Sql
    {
        get => sql;
        set
        {
            if (!SetProperty(ref sql, value, nameof(Sql)))
            {
                return;
            }

            OnPropertyChanged(nameof(CanExecuteQuery));
        }
    }

    public int MaxRows
    {
        get => maxRows;
        set => SetProperty(ref maxRows, value, nameof(MaxRows));
    }

    public bool IncludeSystemStores
    {
        get => includeSystemStores;
        set => SetProperty(ref includeSystemStores, value, nameof(IncludeSystemStores));
    }

    public bool HasSelectedDatabase => SelectedDatabase is not null;

    public bool HasSelectedTable => SelectedTable is not null;

    /// <summary>
    /// HasTool is asked on every read, so these flags follow the tools the currently selected app
    /// exposes.
    /// </summary>
    public bool CanListDatabases => tools.HasTool("data.list_databases") && !isBusy;

    public bool CanDescribeSchema =>
        tools.HasTool("data.describe_schema")
        && !isBusy
        && !string.IsNullOrWhiteSpace(DatabasePath);

    public bool CanExecuteQuery =>
        tools.HasTool("data.query")
        && !isBusy
        && !string.IsNullOrWhiteSpace(DatabasePath)
        && !string.IsNullOrWhiteSpace(Sql);

    public bool CanDownloadSelectedDatabase =>
        SelectedDatabase is not null
        && tools.HasTool("files.download_file")
        && !isBusy;

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value, nameof(Status));
    }

    public string ColumnsDisplay
    {
        get => columnsDisplay;
        private set => SetProperty(ref columnsDisplay, value, nameof(ColumnsDisplay));
    }

    /// <summary>
    /// Selections are cleared before the collections are emptied, so the setters' loops reset
    /// IsSelected on the old items; Status then depends on whether the new app offers
    /// data.list_databases.
    /// </summary>
    public void HandleToolContextChanged()
    {
        SelectedDatabase = null;
        SelectedTable = null;
        ObservableCollectionSync.Replace(Databases, Array.Empty<DatabaseInfoViewModel>());
        ObservableCollectionSync.Replace(Tables, Array.Empty<DatabaseTableViewModel>());
        ObservableCollectionSync.Replace(QueryRows, Array.Empty<DatabaseResultRowViewModel>());
        ColumnsDisplay = string.Empty;
        Status = CanListDatabases
            ? "Refresh databases to discover SQLite stores inside the app sandbox."
            : "The selected app does not expose data.list_databases.";
        NotifyStateChanged();
    }

    /// <summary>
    /// The finally block clears isBusy even when the action throws; the exception still reaches the
    /// caller. Notifying before and after lets bindings disable and re-enable commands around the
    /// await.
    /// </summary>
    private async Task<OperationResult> RunBusyAsync(Func<Task<OperationResult>> action)
    {
        isBusy = true;
        NotifyStateChanged();
        try
        {
            return await action();
        }
        finally
        {
            isBusy = false;
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Raises change notifications for every derived flag together with Status and ColumnsDisplay.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(CanListDatabases));
        OnPropertyChanged(nameof(CanDescribeSchema));
        OnPropertyChanged(nameof(CanExecuteQuery));
        OnPropertyChanged(nameof(CanDownloadSelectedDatabase));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(ColumnsDisplay));
    }

    public async Task<OperationResult> DownloadSelectedDatabaseAsync()
    {
        return await DownloadDatabaseAsync(SelectedDatabase);
    }

    /// <summary>
    /// A null database or a missing download tool fails before busy state is touched.
    /// </summary>
    public async Task<OperationResult> DownloadDatabaseAsync(DatabaseInfoViewModel? database)
    {
        if (database is null)
        {
            return OperationResult.Failure("Select a database to pull.");
        }

        if (!tools.HasTool("files.download_file"))
        {
            return OperationResult.Failure("The selected app does not expose files.download_file.");
        }

        return await RunBusyAsync(async () =>
        {
            // The picker's file-type filter comes from the name's extension, e.g. app.db gives
            // ["db"], and a name with no extension gives an empty filter.
            var extension = Path.GetExtension(database.Name);
            var types = string.IsNullOrWhiteSpace(extension)
                ? Array.Empty<string>()
                : new[] { extension.TrimStart('.') };
            // The picker calls back into WriteDownloadedDatabaseAsync with the chosen path; a
            // blank returned path is treated as the user cancelling, not as an error.
            var savedPath = await pickerService.SaveFileAsync(
                "Pull database",
                database.Name,
                types,
                (destinationPath, cancellationToken) => WriteDownloadedDatabaseAsync(database, destinationPath, cancellationToken));

            if (string.IsNullOrWhiteSpace(savedPath))
            {
                return OperationResult.Success("Database pull cancelled.");
            }

            Status = $"Pulled {database.Name}.";
            OnPropertyChanged(nameof(Status));
            return OperationResult.Success(Status);
        });
    }

    /// <summary>
    /// Pulls the file in chunks of at most DownloadChunkBytes, starting at offset 0, decoding each
    /// base64 chunk and appending it. The loop stops when hasMore is false or absent. Any
    /// unsuccessful call or non-object result throws InvalidOperationException carrying the tool's
    /// message. FileMode.Create truncates an existing file at the destination.
    /// </summary>
    private async Task WriteDownloadedDatabaseAsync(
        DatabaseInfoViewModel database,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var offset = 0L;
        string? expectedVersion = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var args = new JsonObject
            {
                ["root"] = database.RootAlias,
                ["path"] = database.RelativePath,
                ["offsetBytes"] = offset,
                ["maxBytes"] = DownloadChunkBytes,
                ["encoding"] = "base64",
            };
            // The version captured from the first response is echoed back as expectedVersion on
            // every later request.
            if (!string.IsNullOrWhiteSpace(expectedVersion))
            {
                args["expectedVersion"] = expectedVersion;
            }

            var chunkResult = await tools.ExecuteToolAsync("files.download_file", args, cancellationToken);
            if (!chunkResult.IsSuccess || chunkResult.Result is not JsonObject payload)
            {
                throw new InvalidOperationException(chunkResult.Message);
            }

            // Only the first response sets this, since ??= skips once the field is non-null. If
            // that response has no version, ReadString yields "", which is not null, so
            // expectedVersion stays "" and is never sent.
            expectedVersion ??= RemoteToolJson.ReadString(payload, "version", "");
            var base64 = RemoteToolJson.ReadString(payload, "base64", "");
            // An empty chunk writes nothing, but the loop still continues while hasMore is true.
            if (!string.IsNullOrWhiteSpace(base64))
            {
                var bytes = Convert.FromBase64String(base64);
                await output.WriteAsync(bytes, cancellationToken);
            }

            if (!RemoteToolJson.ReadBoolean(payload, "hasMore", false))
            {
                break;
            }

            // Without nextOffsetBytes the offset advances by the chunk size, e.g. 0 then 524288
            // then 1048576.
            offset = RemoteToolJson.ReadLong(payload, "nextOffsetBytes", offset + DownloadChunkBytes);
        }
    }

    public async Task<OperationResult> RefreshDatabasesAsync()
    {
        if (!CanListDatabases)
        {
            return OperationResult.Failure("The selected app does not expose data.list_databases.");
        }

        return await RunBusyAsync(async () =>
        {
            // The listing is capped at 200 entries; ApplyDatabaseList reports the truncated flag
            // in Status.
            var result = await tools.ExecuteToolAsync("data.list_databases", new JsonObject
            {
                ["includeSystemStores"] = IncludeSystemStores,
                ["maxResults"] = 200
            });

            if (!result.IsSuccess)
            {
                Status = result.Message;
                return OperationResult.Failure(result.Message);
            }

            // A result that is not a JSON object becomes null here and yields an empty database
            // list.
            ApplyDatabaseList(result.Result as JsonObject);
            return OperationResult.Success(Status);
        });
    }

    public async Task<OperationResult> DescribeSelectedDatabaseAsync()
    {
        if (!CanDescribeSchema)
        {
            return OperationResult.Failure("Select a database that can be described.");
        }

        return await RunBusyAsync(async () =>
        {
            // The request uses DatabasePath rather than the selected item, so a typed path works
            // without any selection.
            var result = await tools.ExecuteToolAsync("data.describe_schema", new JsonObject
            {
                ["path"] = DatabasePath
            });

            if (!result.IsSuccess)
            {
                Status = result.Message;
                return OperationResult.Failure(result.Message);
            }

            ApplySchema(result.Result as JsonObject);
            return OperationResult.Success(Status);
        });
    }

    public async Task<OperationResult> ExecuteQueryAsync()
    {
        if (!CanExecuteQuery)
        {
            return OperationResult.Failure("Enter a database path and read-only SQL query first.");
        }

        return await RunBusyAsync(async () =>
        {
            var result = await tools.ExecuteToolAsync("data.query", new JsonObject
            {
                ["path"] = DatabasePath,
                ["sql"] = Sql,
                ["maxRows"] = MaxRows
            });

            if (!result.IsSuccess)
            {
                Status = result.Message;
                // On failure the old rows are cleared so they are not shown beside the error;
                // ColumnsDisplay keeps its previous value.
                ObservableCollectionSync.Replace(QueryRows, Array.Empty<DatabaseResultRowViewModel>());
                return OperationResult.Failure(result.Message);
            }

            ApplyQueryResult(result.Result as JsonObject);
            return OperationResult.Success(Status);
        });
    }

    private void ApplyDatabaseList(JsonObject? payload)
    {
        // A missing or non-array databases field gives an empty list, and entries that are not
        // objects are skipped.
        var items = (payload?["databases"] as JsonArray)?
            .OfType<JsonObject>()
            .Select(database => new DatabaseInfoViewModel
            {
                Name = RemoteToolJson.ReadString(database, "name", "(unnamed database)"),
                Path = RemoteToolJson.ReadString(database, "path"),
                RelativePath = RemoteToolJson.ReadString(database, "relativePath"),
                RootAlias = RemoteToolJson.ReadString(database, "rootAlias"),
                SizeBytes = RemoteToolJson.ReadLong(database, "sizeBytes"),
                LastModifiedUtc = RemoteToolJson.ReadString(database, "lastModifiedUtc"),
            })
            .ToArray() ?? Array.Empty<DatabaseInfoViewModel>();

        ObservableCollectionSync.Replace(Databases, items);
        // Selecting the first entry also sets DatabasePath through the setter; with no entries the
        // selection becomes null and the old path stays.
        SelectedDatabase = Databases.FirstOrDefault();

        var truncated = RemoteToolJson.ReadBoolean(payload, "truncated", false);
        Status = truncated
            ? $"Showing first {Databases.Count} database(s); result was truncated."
            : $"Found {Databases.Count} database(s).";
        NotifyStateChanged();
    }

    private void ApplySchema(JsonObject? payload)
    {
        var items = (payload?["tables"] as JsonArray)?
            .OfType<JsonObject>()
            .Select(table =>
            {
                // Blank or missing column names are dropped, e.g. columns id and name give the
                // summary "id, name".
                var columns = (table["columns"] as JsonArray)?
                    .OfType<JsonObject>()
                    .Select(column => RemoteToolJson.ReadString(column, "name"))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToArray() ?? Array.Empty<string>();

                return new DatabaseTableViewModel
                {
                    Name = RemoteToolJson.ReadString(table, "name", "(unnamed table)"),
                    Type = RemoteToolJson.ReadString(table, "type", "table"),
                    Sql = RemoteToolJson.ReadString(table, "sql"),
                    ColumnSummary = columns.Length == 0 ? "No columns reported." : string.Join(", ", columns),
                };
            })
            .ToArray() ?? Array.Empty<DatabaseTableViewModel>();

        ObservableCollectionSync.Replace(Tables, items);
        // Auto-selecting the first table replaces Sql with a select * query for it, overwriting
        // any SQL the user had typed.
        SelectedTable = Tables.FirstOrDefault();
        Status = $"Loaded schema for {Tables.Count} table/view item(s).";
        NotifyStateChanged();
    }

    private void ApplyQueryResult(JsonObject? payload)
    {
        // Column entries are converted with ToString, so non-string nodes still show, and blanks
        // are removed before they are joined with " · ".
        var columns = (payload?["columns"] as JsonArray)?
            .Select(node => node?.ToString() ?? string.Empty)
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .ToArray() ?? Array.Empty<string>();
        ColumnsDisplay = columns.Length == 0 ? "No columns returned." : string.Join(" · ", columns);

        // Row numbers are 1-based. Object rows become key-value summaries, and any other node,
        // such as an array, goes through SummarizeNode.
        var items = (payload?["rows"] as JsonArray)?
            .Select((row, index) => new DatabaseResultRowViewModel
            {
                Index = index + 1,
                Summary = row is JsonObject obj
                    ? RemoteToolJson.CreateKeyValueSummary(obj)
                    : RemoteToolJson.SummarizeNode(row),
            })
            .ToArray() ?? Array.Empty<DatabaseResultRowViewModel>();

        ObservableCollectionSync.Replace(QueryRows, items);
        // Status reports the count actually received; truncated only changes the wording.
        var truncated = RemoteToolJson.ReadBoolean(payload, "truncated", false);
        Status = truncated
            ? $"Showing first {QueryRows.Count} row(s); result was truncated."
            : $"Returned {QueryRows.Count} row(s).";
        NotifyStateChanged();
    }
}
