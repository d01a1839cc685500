// Stand-in for the cloud servers that the Studio calls and this machine cannot reach: the Supabase
// project (auth sign-up, password sign-in, resend and the e-mail confirmation link; REST tables with
// eq./is. filters, select= and order=, guarded by team membership like row-level security; the storage
// buckets team-session-archives and team-session-attachments; the edge functions studio-feedback,
// session-ai-capabilities and session-ai-extract), PostHog's event ingest /i/v0/e/, and the release
// feed (release.json, preview/release.json and any other file from the folder it is given).
// Everything it is sent is kept in memory and answered from there.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Melreto.Stubs.Cloud;

public sealed class CloudStandInOptions
{
    public int Port { get; init; }
    public string? ReleaseFolder { get; init; }
    /// <summary>Sign-up then waits for the confirmation link (written to the log) before sign-in works.</summary>
    public bool ConfirmEmail { get; init; }
}

public sealed class CloudStandIn : IAsyncDisposable
{
    private static readonly string[] Buckets = ["team-session-archives", "team-session-attachments"];
    private static readonly Dictionary<string, string[]> UniqueKeys = new()
    {
        ["customer_accounts"] = ["owner_user_id"],
        ["studio_leads"] = ["email"],
        ["team_members"] = ["team_id", "user_id"],
    };

    private readonly WebApplication app;
    private readonly CloudStandInOptions options;

    private CloudStandIn(WebApplication app, CloudStandInOptions options)
    {
        this.app = app;
        this.options = options;
    }

    public CloudStore Store { get; } = new();

    public Uri BaseUri => new(app.Urls.First().TrimEnd('/') + "/");

    public static async Task<CloudStandIn> StartAsync(CloudStandInOptions options, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, options.Port);
            kestrel.Limits.MaxRequestBodySize = null;
        });
        var standIn = new CloudStandIn(builder.Build(), options);
        standIn.MapRoutes();
        await standIn.app.StartAsync(cancellationToken);
        return standIn;
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private void MapRoutes()
    {
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var isSupabase = path.StartsWith("/auth/", StringComparison.Ordinal) || path.StartsWith("/rest/", StringComparison.Ordinal) ||
                path.StartsWith("/storage/", StringComparison.Ordinal) || path.StartsWith("/functions/", StringComparison.Ordinal);
            // Any non-blank apikey header is let through here. The real Supabase gateway rejects a
            // key that is not one of the project's own keys.
            if (isSupabase && string.IsNullOrWhiteSpace(context.Request.Headers["apikey"].ToString()) && path != "/auth/v1/verify")
            {
                await Results.Json(new { message = "No API key found in request" }, statusCode: 401).ExecuteAsync(context);
                return;
            }

            await next(context);
        });
        app.MapPost("/auth/v1/signup", Handle(SignUpAsync));
        app.MapPost("/auth/v1/token", Handle(SignInAsync));
        app.MapPost("/auth/v1/resend", Handle(ResendAsync));
        app.MapGet("/auth/v1/verify", Handle(Verify));
        app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"], Handle(RestAsync));
        app.MapMethods("/storage/v1/object/{bucket}/{**path}", ["POST", "PUT"], Handle(UploadAsync));
        app.MapGet("/storage/v1/object/{bucket}/{**path}", Handle(Download));
        app.MapDelete("/storage/v1/object/{bucket}", Handle(DeleteObjectsAsync));
        app.MapPost("/functions/v1/studio-feedback", Handle(FeedbackAsync));
        app.MapMethods("/functions/v1/session-ai-capabilities", ["GET", "POST"], Handle(Capabilities));
        app.MapPost("/functions/v1/session-ai-extract", Handle(ExtractAsync));
        app.MapPost("/i/v0/e/", Handle(CaptureEventAsync));
        app.MapGet("/{**path}", Handle(ServeReleaseFile));
    }

    private static RequestDelegate Handle(Func<HttpContext, IResult> handler) =>
        context => handler(context).ExecuteAsync(context);

    private static RequestDelegate Handle(Func<HttpContext, Task<IResult>> handler) =>
        async context => await (await handler(context)).ExecuteAsync(context);

    // ---- auth ----

    private async Task<IResult> SignUpAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        var email = Text(body["email"]).Trim().ToLowerInvariant();
        var password = Text(body["password"]);
        if (!email.Contains('@'))
        {
            return AuthError(400, "validation_failed", "Unable to validate email address: invalid format");
        }

        if (password.Length < 6)
        {
            return AuthError(422, "weak_password", "Password should be at least 6 characters.");
        }

        lock (Store.Gate)
        {
            if (Store.Users.ContainsKey(email))
            {
                return AuthError(422, "user_already_exists", "User already registered");
            }

            var salt = RandomNumberGenerator.GetBytes(16);
            var user = new CloudUser(Guid.NewGuid().ToString("D"), email, salt, HashPassword(password, salt),
                body["data"] as JsonObject ?? new JsonObject(), Now());
            Store.Users[email] = user;
            if (!options.ConfirmEmail)
            {
                user.ConfirmedAt = user.CreatedAt;
                return Results.Json(NewSession(user));
            }

            SendConfirmation(context, user);
            return Results.Json(UserJson(user));
        }
    }

    private async Task<IResult> SignInAsync(HttpContext context)
    {
        // Only the password grant is handled, so a refresh_token grant gets unsupported_grant_type
        // here. The real Supabase auth server exchanges a refresh token for a new session.
        if (context.Request.Query["grant_type"] != "password")
        {
            return AuthError(400, "unsupported_grant_type", "Unsupported grant type");
        }

        var body = await ReadObjectAsync(context);
        lock (Store.Gate)
        {
            if (!Store.Users.TryGetValue(Text(body["email"]).Trim().ToLowerInvariant(), out var user) ||
                !CryptographicOperations.FixedTimeEquals(HashPassword(Text(body["password"]), user.Salt), user.PasswordHash))
            {
                return AuthError(400, "invalid_credentials", "Invalid login credentials");
            }

            return user.ConfirmedAt is null
                ? AuthError(400, "email_not_confirmed", "Email not confirmed")
                : Results.Json(NewSession(user));
        }
    }

    private async Task<IResult> ResendAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        lock (Store.Gate)
        {
            // Like the real service, an unknown or already confirmed address is answered the same way.
            if (Store.Users.TryGetValue(Text(body["email"]).Trim().ToLowerInvariant(), out var user) && user.ConfirmedAt is null)
            {
                var wait = 60 - (DateTimeOffset.UtcNow - user.ConfirmationSentAt).TotalSeconds;
                if (wait > 0)
                {
                    return AuthError(429, "over_email_send_rate_limit",
                        $"For security purposes, you can only request this after {Math.Ceiling(wait)} seconds.");
                }

                SendConfirmation(context, user);
            }

            return Results.Json(new JsonObject());
        }
    }

    private IResult Verify(HttpContext context)
    {
        var token = context.Request.Query["token"].ToString();
        lock (Store.Gate)
        {
            // The type query parameter is ignored, and a confirmation token stays valid until it
            // is used. A success is answered with plain text, where the real verify endpoint
            // expires old links and redirects the browser.
            var user = Store.Users.Values.FirstOrDefault(candidate => token.Length > 0 && candidate.ConfirmationToken == token);
            if (user is null)
            {
                return Results.Text("Email link is invalid or has expired", statusCode: 403);
            }

            user.ConfirmedAt = Now();
            user.ConfirmationToken = null;
            return Results.Text($"{user.Email} is confirmed. Sign in from the Studio.");
        }
    }

    private void SendConfirmation(HttpContext context, CloudUser user)
    {
        user.ConfirmationToken = NewToken();
        user.ConfirmationSentAt = DateTimeOffset.UtcNow;
        var link = $"{context.Request.Scheme}://{context.Request.Host}/auth/v1/verify?type=signup&token={user.ConfirmationToken}";
        Store.ConfirmationLinks[user.Email] = link;
        app.Logger.LogInformation("Confirmation e-mail to {Email}: {Link}", user.Email, link);
    }

    private JsonObject NewSession(CloudUser user)
    {
        // The access token is a random hex string looked up in Store.Tokens, and it is never
        // expired despite expires_in. Supabase issues a signed JWT instead. The refresh token
        // below is not stored anywhere, so it can never be redeemed.
        var accessToken = NewToken();
        Store.Tokens[accessToken] = user;
        return new JsonObject
        {
            ["access_token"] = accessToken,
            ["token_type"] = "bearer",
            ["expires_in"] = 3600,
            ["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            ["refresh_token"] = NewToken(),
            ["user"] = UserJson(user),
        };
    }

    private static JsonObject UserJson(CloudUser user) => new()
    {
        ["id"] = user.Id,
        ["aud"] = "authenticated",
        ["role"] = "authenticated",
        ["email"] = user.Email,
        ["email_confirmed_at"] = user.ConfirmedAt,
        ["user_metadata"] = user.Metadata.DeepClone(),
        ["created_at"] = user.CreatedAt,
    };

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

    private static IResult AuthError(int status, string code, string message) =>
        Results.Json(new { code = status, error_code = code, msg = message }, statusCode: status);

    private CloudUser? CurrentUser(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        lock (Store.Gate)
        {
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
                Store.Tokens.TryGetValue(header[7..].Trim(), out var user) ? user : null;
        }
    }

    // ---- REST tables ----

    private async Task<IResult> RestAsync(HttpContext context)
    {
        var table = (string)context.Request.RouteValues["table"]!;
        var request = context.Request;
        var select = request.Query["select"].ToString();
        var filters = request.Query.Where(pair => pair.Key is not ("select" or "order" or "limit"))
            .Select(pair => (Column: pair.Key, Condition: pair.Value.ToString())).ToArray();
        // Only eq., is.null and not.is.null are understood. Other PostgREST operators such as
        // neq., gt., like. or in. get PGRST100 here instead of being applied.
        if (filters.Any(filter => !IsKnownCondition(filter.Condition)))
        {
            return Results.Json(new { code = "PGRST100", message = "failed to parse filter" }, statusCode: 400);
        }

        var representation = request.Headers["Prefer"].ToString().Contains("return=representation", StringComparison.Ordinal);
        var body = request.Method is "POST" or "PATCH" ? await JsonNode.ParseAsync(request.Body) : null;
        lock (Store.Gate)
        {
            var user = CurrentUser(context);
            var rows = Store.Table(table);
            if (request.Method == "POST")
            {
                var inserted = new List<JsonObject>();
                foreach (var item in body is JsonArray array ? array.OfType<JsonObject>() : new[] { body as JsonObject ?? new JsonObject() })
                {
                    var row = (JsonObject)item.DeepClone();
                    row["id"] ??= Guid.NewGuid().ToString("D");
                    row["created_at"] ??= Now();
                    row["updated_at"] ??= Now();
                    if (!CanInsert(table, row, user))
                    {
                        return Denied(table, user);
                    }

                    // Prefer resolution=merge-duplicates and on_conflict are ignored, so a POST
                    // never upserts. An existing id, or an existing value for the table's listed
                    // unique columns, always gives 409, where PostgREST can merge or skip
                    // duplicates.
                    var keySets = UniqueKeys.TryGetValue(table, out var unique) ? new[] { ["id"], unique } : new[] { new[] { "id" } };
                    if (keySets.FirstOrDefault(keys => rows.Any(existing => keys.All(key => existing[key] is not null && Text(existing[key]) == Text(row[key])))) is { } conflict)
                    {
                        return Results.Json(new
                        {
                            code = "23505",
                            details = $"Key ({string.Join(", ", conflict)}) already exists.",
                            message = $"duplicate key value violates unique constraint \"{table}_{string.Join("_", conflict)}_key\"",
                        }, statusCode: 409);
                    }

                    rows.Add(row);
                    inserted.Add(row);
                    if (table == "teams")
                    {
                        Store.Table("team_members").Add(new JsonObject
                        {
                            ["id"] = Guid.NewGuid().ToString("D"), ["team_id"] = Text(row["id"]), ["user_id"] = user!.Id,
                            ["email"] = user.Email, ["role"] = "owner", ["created_at"] = Now(),
                        });
                    }
                }

                return representation ? Results.Json(Project(inserted, select), statusCode: 201) : Results.StatusCode(201);
            }

            var matching = rows.Where(row => CanSee(table, row, user) && filters.All(filter => Matches(row[filter.Column], filter.Condition))).ToList();
            if (request.Method == "GET")
            {
                return Results.Json(Project(Order(matching, request.Query["order"].ToString(), request.Query["limit"].ToString()), select));
            }

            if (request.Method == "PATCH")
            {
                foreach (var row in matching)
                {
                    foreach (var (key, value) in body as JsonObject ?? new JsonObject())
                    {
                        row[key] = value?.DeepClone();
                    }

                    row["updated_at"] = Now();
                }
            }
            else
            {
                rows.RemoveAll(matching.Contains);
            }

            return representation ? Results.Json(Project(matching, select)) : Results.NoContent();
        }
    }

    private bool CanSee(string table, JsonObject row, CloudUser? user) => user is not null && table switch
    {
        "customer_accounts" => Text(row["owner_user_id"]) == user.Id,
        "teams" => IsMember(Text(row["id"]), user),
        "studio_leads" or "studio_feedback" => false,
        _ => row["team_id"] is null || IsMember(Text(row["team_id"]), user),
    };

    private bool CanInsert(string table, JsonObject row, CloudUser? user) => table switch
    {
        "studio_leads" => true,
        "teams" => user is not null,
        _ => CanSee(table, row, user),
    };

    private bool IsMember(string teamId, CloudUser user) =>
        Store.Table("team_members").Any(member => Text(member["team_id"]) == teamId && Text(member["user_id"]) == user.Id);

    private static IResult Denied(string table, CloudUser? user) => Results.Json(
        new { code = "42501", message = $"new row violates row-level security policy for table \"{table}\"" },
        statusCode: user is null ? 401 : 403);

    private static bool IsKnownCondition(string condition) =>
        condition.StartsWith("eq.", StringComparison.Ordinal) || condition is "is.null" or "not.is.null";

    private static bool Matches(JsonNode? value, string condition) => condition switch
    {
        "is.null" => value is null,
        "not.is.null" => value is not null,
        _ => value is not null && Text(value) == condition[3..],
    };

    private static IEnumerable<JsonObject> Order(IEnumerable<JsonObject> rows, string order, string limit)
    {
        if (order.Length > 0)
        {
            var parts = order.Split('.');
            // Sorts by one column only, comparing its text ordinally, so numbers order as strings
            // ("10" before "9") and a missing value sorts first when ascending. Further order
            // columns and nullsfirst/nullslast are ignored, unlike PostgREST, which uses the
            // column's type and puts nulls last by default.
            rows = parts.Contains("desc")
                ? rows.OrderByDescending(row => Text(row[parts[0]]), StringComparer.Ordinal)
                : rows.OrderBy(row => Text(row[parts[0]]), StringComparer.Ordinal);
        }

        return int.TryParse(limit, out var count) ? rows.Take(count) : rows;
    }

    private static JsonArray Project(IEnumerable<JsonObject> rows, string select)
    {
        var columns = select.Length == 0 || select == "*" ? null : select.Split(',', StringSplitOptions.TrimEntries);
        // select is read as plain column names. PostgREST renames, casts and embedded resources
        // are not parsed, so such an entry comes back as a key with a null value.
        return new JsonArray(rows.Select(row => columns is null
            ? row.DeepClone()
            : new JsonObject(columns.Select(column => KeyValuePair.Create(column, row[column]?.DeepClone())))).ToArray());
    }

    // ---- storage ----

    private async Task<IResult> UploadAsync(HttpContext context)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        lock (Store.Gate)
        {
            if (CheckObjectAccess(context, out var key) is { } denied)
            {
                return denied;
            }

            if (Store.Objects.ContainsKey(key) && context.Request.Headers["x-upsert"] != "true")
            {
                return StorageError(409, "Duplicate", "The resource already exists");
            }

            Store.Objects[key] = new StoredObject(buffer.ToArray(), context.Request.ContentType ?? "application/octet-stream");
            return Results.Json(new { Key = key, Id = Guid.NewGuid() });
        }
    }

    private IResult Download(HttpContext context)
    {
        lock (Store.Gate)
        {
            return CheckObjectAccess(context, out var key) ??
                (Store.Objects.TryGetValue(key, out var stored)
                    ? Results.Bytes(stored.Content, stored.ContentType)
                    : StorageError(404, "not_found", "Object not found"));
        }
    }

    private async Task<IResult> DeleteObjectsAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        var bucket = (string)context.Request.RouteValues["bucket"]!;
        lock (Store.Gate)
        {
            var user = CurrentUser(context);
            var deleted = new JsonArray();
            foreach (var path in (body["prefixes"] as JsonArray ?? new JsonArray()).Select(Text))
            {
                if (user is not null && IsMember(path.Split('/')[0], user) && Store.Objects.Remove(bucket + "/" + path))
                {
                    deleted.Add(new JsonObject { ["name"] = path, ["bucket_id"] = bucket });
                }
            }

            return Results.Json(deleted);
        }
    }

    /// <summary>Object paths start with the team id, and only the team's members reach them.</summary>
    private IResult? CheckObjectAccess(HttpContext context, out string key)
    {
        var bucket = (string)context.Request.RouteValues["bucket"]!;
        var path = (string)context.Request.RouteValues["path"]!;
        key = bucket + "/" + path;
        if (!Buckets.Contains(bucket))
        {
            return StorageError(404, "Bucket not found", "Bucket not found");
        }

        var user = CurrentUser(context);
        return user is not null && IsMember(path.Split('/')[0], user)
            ? null
            : StorageError(403, "Unauthorized", "new row violates row-level security policy");
    }

    private static IResult StorageError(int status, string error, string message) =>
        Results.Json(new { statusCode = status.ToString(), error, message }, statusCode: status);

    // ---- functions ----

    private async Task<IResult> FeedbackAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        lock (Store.Gate)
        {
            var user = CurrentUser(context);
            if (user is null)
            {
                return Results.Json(new { code = 401, message = "Invalid JWT" }, statusCode: 401);
            }

            if (body["feedback"] is not JsonObject feedback || string.IsNullOrWhiteSpace(Text(feedback["message"])))
            {
                return Results.Json(new { error = "Feedback message is required." }, statusCode: 400);
            }

            var row = (JsonObject)feedback.DeepClone();
            row["id"] = Guid.NewGuid().ToString("D");
            row["user_id"] = user.Id;
            row["user_email"] = user.Email;
            row["user_agent"] = body["notification"]?["userAgent"]?.DeepClone();
            row["created_at"] = Now();
            Store.Table("studio_feedback").Add(row);
            return Results.Json(new { id = Text(row["id"]) });
        }
    }

    private IResult Capabilities(HttpContext context) => CurrentUser(context) is null
        ? Results.Json(new { code = 401, message = "Invalid JWT" }, statusCode: 401)
        : Results.Json(new
        {
            kinds = new[] { "analysis" },
            providers = new[] { "openai" },
            thorough_analysis_enabled = true,
            max_session_duration_seconds = 3600,
        });

    private async Task<IResult> ExtractAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        lock (Store.Gate)
        {
            var user = CurrentUser(context);
            var run = Store.Table("session_ai_extractions").FirstOrDefault(row => Text(row["id"]) == Text(body["run_id"]) && CanSee("session_ai_extractions", row, user));
            if (run is null)
            {
                return Results.Json(new { error = "Extraction run not found." }, statusCode: 404);
            }

            run["started_at"] = Now();
            var session = Store.Table("team_sessions").FirstOrDefault(row => Text(row["id"]) == Text(run["session_id"]) && CanSee("team_sessions", row, user));
            var manifestKey = session is null ? string.Empty : Text(session["storage_bucket"]) + "/" + Text(session["manifest_storage_path"]);
            if (!Store.Objects.TryGetValue(manifestKey, out var manifest) || Text(run["kind"]) != "analysis")
            {
                run["status"] = "failed";
                run["error_message"] = session is null ? "The shared session was not found." : manifest is null
                    ? "The session stream was not found in storage." : $"Extraction kind '{Text(run["kind"])}' is not enabled.";
                run["updated_at"] = Now();
                return Results.Json(new { error = Text(run["error_message"]) }, statusCode: 422);
            }

            var result = SessionAnalyzer.Analyze(session!, JsonNode.Parse(manifest.Content)!,
                path => Store.Objects.GetValueOrDefault(Text(session!["storage_bucket"]) + "/" + path)?.Content,
                (run["source_parts"] as JsonArray ?? new JsonArray()).Select(Text).ToHashSet(StringComparer.Ordinal));
            run["status"] = "completed";
            run["result"] = result;
            run["result_markdown"] = result["summaryMarkdown"]!.DeepClone();
            run["completed_at"] = Now();
            run["updated_at"] = Now();
            return Results.Json(run.DeepClone());
        }
    }

    // ---- PostHog and the release feed ----

    private async Task<IResult> CaptureEventAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        // Any non-blank api_key is accepted. The real PostHog ingest rejects a key that belongs to
        // no project.
        if (string.IsNullOrWhiteSpace(Text(body["api_key"])))
        {
            return Results.Json(new { type = "authentication_error", code = "invalid_api_key", detail = "Project API key invalid." }, statusCode: 401);
        }

        if (string.IsNullOrWhiteSpace(Text(body["event"])) || string.IsNullOrWhiteSpace(Text(body["distinct_id"])))
        {
            return Results.Json(new { type = "validation_error", code = "invalid_payload", detail = "event and distinct_id are required." }, statusCode: 400);
        }

        lock (Store.Gate)
        {
            Store.Events.Add(body);
        }

        return Results.Json(new { status = "Ok" });
    }

    private IResult ServeReleaseFile(HttpContext context)
    {
        if (options.ReleaseFolder is null)
        {
            return Results.NotFound();
        }

        var root = Path.GetFullPath(options.ReleaseFolder) + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(root, (string?)context.Request.RouteValues["path"] ?? string.Empty));
        return file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file)
            ? Results.Bytes(File.ReadAllBytes(file), file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream")
            : Results.NotFound();
    }

    // ---- helpers ----

    private static async Task<JsonObject> ReadObjectAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    internal static string Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString() ?? string.Empty;

    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}

/// <summary>What the stand-in was sent; reads take a copy under the lock.</summary>
public sealed class CloudStore
{
    internal Lock Gate { get; } = new();
    internal Dictionary<string, CloudUser> Users { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, CloudUser> Tokens { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<JsonObject>> Tables { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, StoredObject> Objects { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, string> ConfirmationLinks { get; } = new(StringComparer.Ordinal);
    internal List<JsonObject> Events { get; } = [];

    internal List<JsonObject> Table(string name) =>
        Tables.TryGetValue(name, out var rows) ? rows : Tables[name] = [];

    public IReadOnlyList<JsonObject> Rows(string table)
    {
        lock (Gate)
        {
            return Table(table).Select(row => (JsonObject)row.DeepClone()).ToArray();
        }
    }

    public IReadOnlyList<JsonObject> CapturedEvents()
    {
        lock (Gate)
        {
            return Events.Select(row => (JsonObject)row.DeepClone()).ToArray();
        }
    }

    /// <summary>The link of the last confirmation e-mail sent to the address, as the log shows it.</summary>
    public string? ConfirmationLink(string email)
    {
        lock (Gate)
        {
            return ConfirmationLinks.GetValueOrDefault(email.Trim().ToLowerInvariant());
        }
    }
}

internal sealed class CloudUser(string id, string email, byte[] salt, byte[] passwordHash, JsonObject metadata, string createdAt)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public byte[] Salt { get; } = salt;
    public byte[] PasswordHash { get; } = passwordHash;
    public JsonObject Metadata { get; } = metadata;
    public string CreatedAt { get; } = createdAt;
    public string? ConfirmedAt { get; set; }
    public string? ConfirmationToken { get; set; }
    public DateTimeOffset ConfirmationSentAt { get; set; }
}

internal sealed record StoredObject(byte[] Content, string ContentType);
