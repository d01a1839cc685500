// Stand-in for a device app with the Melreto agent: discovery, pairing and the session link.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melreto.Agent;

/// <summary>The device's own key pair and the hosts it has paired with, kept in one JSON file.</summary>
internal sealed class DeviceIdentity
{
    private readonly string path;
    private readonly JsonObject state;

    private DeviceIdentity(string path, JsonObject state)
    {
        this.path = path;
        this.state = state;
        Key = ECDsa.Create();
        Key.ImportPkcs8PrivateKey(Convert.FromBase64String(state["privateKey"]!.GetValue<string>()), out _);
    }

    public ECDsa Key { get; }

    public string DeviceId => state["deviceId"]!.GetValue<string>();

    public string PublicKey => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    public static DeviceIdentity LoadOrCreate(string path)
    {
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject existing)
        {
            return new DeviceIdentity(path, existing);
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var identity = new DeviceIdentity(path, new JsonObject
        {
            ["deviceId"] = $"device-{Guid.NewGuid():N}",
            ["privateKey"] = Convert.ToBase64String(key.ExportPkcs8PrivateKey()),
            ["pairedHosts"] = new JsonArray()
        });
        identity.Save();
        return identity;
    }

    public bool IsPairedWith(string hostFingerprint)
        => state["pairedHosts"] is JsonArray hosts && hosts.Any(host => host?.GetValue<string>() == hostFingerprint);

    public void AddPairedHost(string hostFingerprint)
    {
        if (!IsPairedWith(hostFingerprint))
        {
            ((JsonArray)state["pairedHosts"]!).Add(hostFingerprint);
            Save();
        }
    }

    public string Sign(string text) => Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, state.ToJsonString());
    }
}

internal static class Discovery
{
    /// <summary>
    /// Sends "discovery.probe" datagrams to the discovery port until a host whose key fingerprint
    /// matches the config answers with "discovery.reply"; the link endpoint is the replying address
    /// and its linkPort.
    /// </summary>
    public static async Task<IPEndPoint?> FindHostAsync(PairingConfigFile config, AgentOptions options, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var port = options.DiscoveryPort ?? config.DiscoveryPort;
        var targets = (options.HostAddress is { } host ? [host] : config.HostAddresses.Append("255.255.255.255"))
            .Select(address => IPAddress.TryParse(address, out var parsed) ? new IPEndPoint(parsed, port) : null)
            .OfType<IPEndPoint>()
            .Where(target => target.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();
        var probe = Encoding.UTF8.GetBytes(Envelope.Create("discovery.probe", new JsonObject
        {
            ["hostId"] = config.HostId,
            ["hostPubKeyFingerprint"] = config.HostPubKeyFingerprint,
            ["configId"] = config.ConfigId,
            ["appId"] = config.AppId
        }).ToJsonString());
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            foreach (var target in targets)
            {
                try
                {
                    await udp.SendAsync(probe, target, cancellationToken);
                }
                catch (SocketException)
                {
                    // An address of another network; the other targets are still probed.
                }
            }

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(TimeSpan.FromMilliseconds(500));
            try
            {
                while (true)
                {
                    var datagram = await udp.ReceiveAsync(wait.Token);
                    var reply = JsonNode.Parse(datagram.Buffer) as JsonObject;
                    var payload = reply?["payload"] as JsonObject;
                    if (Envelope.TypeOf(reply) == "discovery.reply"
                        && payload?["hostPubKeyFingerprint"]?.GetValue<string>() == config.HostPubKeyFingerprint)
                    {
                        return new IPEndPoint(datagram.RemoteEndPoint.Address, payload["linkPort"]!.GetValue<int>());
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (SocketException)
            {
                // Nothing listens on the discovery port yet (the ICMP reply surfaces here); probe again.
                await Task.Delay(250, cancellationToken);
            }
        }

        return null;
    }
}

internal static class Envelope
{
    public static JsonObject Create(string type, JsonObject payload) => new() { ["type"] = type, ["payload"] = payload };

    public static string? TypeOf(JsonObject? envelope)
        => envelope?["type"] is JsonValue value && value.TryGetValue<string>(out var type) ? type : null;
}

/// <summary>
/// One TCP connection to the host runtime carrying one JSON envelope per line. Requests of either
/// side carry payload.requestId; the answer repeats it.
/// </summary>
internal sealed class AgentLink : IAsyncDisposable
{
    private readonly TcpClient client;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> pending = new();
    private readonly PairingConfigFile config;
    private readonly DeviceIdentity identity;
    private readonly AgentOptions options;
    private readonly AgentTools tools;
    private readonly TaskCompletionSource<int> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task readLoop;
    private const byte WorkingSetChannel = 1, ManagedHeapChannel = 2, CpuChannel = 3, ThreadsChannel = 4;
    private TimeSpan lastCpu = TimeSpan.Zero;
    private DateTime lastSampleUtc = DateTime.UtcNow;

    private AgentLink(TcpClient client, PairingConfigFile config, DeviceIdentity identity, AgentOptions options, AgentTools tools)
    {
        this.client = client;
        this.config = config;
        this.identity = identity;
        this.options = options;
        this.tools = tools;
        var stream = client.GetStream();
        reader = new StreamReader(stream, new UTF8Encoding(false));
        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        tools.SendToSession = SendAsync;
        readLoop = Task.Run(ReadLoopAsync);
    }

    public string SessionId { get; private set; } = string.Empty;

    public static async Task<AgentLink> ConnectAsync(
        IPEndPoint endpoint,
        PairingConfigFile config,
        DeviceIdentity identity,
        AgentOptions options,
        AgentTools tools,
        CancellationToken cancellationToken)
    {
        var client = new TcpClient(endpoint.AddressFamily) { NoDelay = true };
        await client.ConnectAsync(endpoint, cancellationToken);
        return new AgentLink(client, config, identity, options, tools);
    }

    /// <summary>
    /// A device already paired with this host proves its identity with a signed hello; otherwise it
    /// presents the config's one-time token with its public key. Either way the host proves its own
    /// identity by signing the agent's nonce with its key (and, on first pairing, with the config's
    /// challenge key). Returns the refusal, or null.
    /// </summary>
    public async Task<string?> AuthenticateAsync(CancellationToken cancellationToken)
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var firstPairing = !identity.IsPairedWith(config.HostPubKeyFingerprint);
        JsonObject reply;
        if (!firstPairing)
        {
            var timestamp = DateTimeOffset.UtcNow.ToString("O");
            reply = await RequestAsync("hello", new JsonObject
            {
                ["deviceId"] = identity.DeviceId,
                ["appId"] = config.AppId,
                ["timestampUtc"] = timestamp,
                ["nonce"] = nonce,
                ["signature"] = identity.Sign($"melreto-hello|{identity.DeviceId}|{config.AppId}|{timestamp}")
            }, cancellationToken);
        }
        else
        {
            reply = await RequestAsync("pair.request", new JsonObject
            {
                ["configId"] = config.ConfigId,
                ["appId"] = config.AppId,
                ["appName"] = config.AppName,
                ["oneTimeToken"] = config.OneTimeToken,
                ["deviceId"] = identity.DeviceId,
                ["deviceName"] = Environment.MachineName,
                ["devicePublicKey"] = identity.PublicKey,
                ["nonce"] = nonce
            }, cancellationToken);
        }

        var payload = reply["payload"] as JsonObject ?? new JsonObject();
        if (Envelope.TypeOf(reply) is not ("pair.accepted" or "hello.accepted"))
        {
            return payload["message"]?.GetValue<string>() ?? "The host refused the connection.";
        }

        if (!Verifies(config.HostPubKey, nonce, payload["hostSignature"])
            || firstPairing && config.RequireProofOnFirstPair && !Verifies(config.ChallengePubKey, nonce, payload["challengeSignature"]))
        {
            return "The host could not prove it holds the keys of the pairing config.";
        }

        identity.AddPairedHost(config.HostPubKeyFingerprint);
        return null;
    }

    private static bool Verifies(string publicKey, string nonce, JsonNode? signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return signature is JsonValue value
                && key.VerifyData(Convert.FromBase64String(nonce), Convert.FromBase64String(value.GetValue<string>()), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }

    public async Task RegisterSessionAsync(CancellationToken cancellationToken)
    {
        var reply = await RequestAsync("session.register", new JsonObject
        {
            ["appId"] = config.AppId,
            ["clientName"] = options.ClientName,
            ["deviceId"] = identity.DeviceId,
            ["startedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["profile"] = new JsonObject
            {
                ["app"] = new JsonObject
                {
                    ["appId"] = config.AppId,
                    ["appName"] = config.AppName,
                    ["versionName"] = typeof(AgentLink).Assembly.GetName().Version?.ToString(),
                    ["debuggable"] = true
                },
                ["device"] = new JsonObject
                {
                    ["manufacturer"] = "Melreto",
                    ["model"] = "Agent stand-in",
                    ["formFactor"] = "Desktop",
                    ["osName"] = RuntimeInformation.OSDescription,
                    ["osVersion"] = Environment.OSVersion.VersionString,
                    ["cpuArch"] = RuntimeInformation.ProcessArchitecture.ToString(),
                    ["cpuCoreCount"] = Environment.ProcessorCount,
                    ["locale"] = System.Globalization.CultureInfo.CurrentCulture.Name,
                    ["timeZone"] = TimeZoneInfo.Local.Id,
                    ["isVirtual"] = true
                }
            },
            ["metricChannels"] = new JsonArray(
                Channel(WorkingSetChannel, "Memory (working set)", "memory", "bytes", "#4F8EF7"),
                Channel(ManagedHeapChannel, "Managed heap", "memory", "bytes", "#33B679"),
                Channel(CpuChannel, "CPU", "cpu", "%", "#F4511E"),
                Channel(ThreadsChannel, "Threads", "threads", "count", "#8E24AA"))
        }, cancellationToken);
        SessionId = reply["payload"]?["sessionId"]?.GetValue<string>() ?? throw new InvalidOperationException("The host did not register a session.");
        await SendAsync("session.lifecycle", new JsonObject { ["state"] = "Foreground" });
        await SendScreenshotAsync("registered");
        await LogAsync("Info", $"Session {SessionId} registered for {config.AppName}.");
    }

    /// <summary>Streams metrics and answers the host until the host closes the link or "quit" is read.</summary>
    public async Task<int> RunAsync(TextReader input, CancellationToken cancellationToken)
    {
        _ = Task.Run(() => MetricsLoopAsync(cancellationToken), cancellationToken);
        _ = Task.Run(() => CommandLoopAsync(input), cancellationToken);
        cancellationToken.Register(() => closed.TrySetResult(0));
        var exitCode = await closed.Task;
        Console.WriteLine(exitCode == 0 ? "stopped" : "disconnected");
        return exitCode;
    }

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        await readLoop.ContinueWith(_ => { });
    }

    private async Task CommandLoopAsync(TextReader input)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            var argument = parts.Length > 1 ? parts[1] : string.Empty;
            switch (parts[0])
            {
                case "log":
                    var logParts = argument.Split(' ', 2);
                    await LogAsync(logParts[0], logParts.Length > 1 ? logParts[1] : string.Empty);
                    break;
                case "text":
                    await SendAsync("session.text", new JsonObject { ["text"] = argument, ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O") });
                    break;
                case "state":
                    await SendAsync("session.lifecycle", new JsonObject { ["state"] = argument.Equals("background", StringComparison.OrdinalIgnoreCase) ? "Background" : "Foreground" });
                    break;
                case "screenshot":
                    await SendScreenshotAsync("command");
                    break;
                case "clipboard":
                    await SendAsync("session.clipboard_image", new JsonObject
                    {
                        ["fileName"] = Path.GetFileName(argument),
                        ["mimeType"] = "image/png",
                        ["base64"] = Convert.ToBase64String(await File.ReadAllBytesAsync(argument)),
                        ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
                    });
                    break;
                case "discard":
                    await SendAsync("session.discard", new JsonObject { ["sessionId"] = SessionId });
                    await RegisterSessionAsync(CancellationToken.None);
                    Console.WriteLine($"connected session={SessionId} device={identity.DeviceId}");
                    break;
                case "quit":
                    closed.TrySetResult(0);
                    return;
                default:
                    Console.Error.WriteLine($"Unknown command '{parts[0]}'.");
                    break;
            }
        }
    }

    private async Task MetricsLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(options.MetricsInterval);
        while (!closed.Task.IsCompleted && await timer.WaitForNextTickAsync(cancellationToken))
        {
            using var process = Process.GetCurrentProcess();
            var now = DateTime.UtcNow;
            var cpu = process.TotalProcessorTime;
            var cpuPercent = (cpu - lastCpu).TotalMilliseconds / Math.Max(1, (now - lastSampleUtc).TotalMilliseconds) / Environment.ProcessorCount * 100;
            (lastCpu, lastSampleUtc) = (cpu, now);
            var timestamp = DateTimeOffset.UtcNow.ToString("O");
            JsonObject Sample(byte channelId, double value) => new() { ["channelId"] = channelId, ["capturedAtUtc"] = timestamp, ["value"] = (long)Math.Round(value) };
            await SendAsync("session.metrics", new JsonObject
            {
                ["samples"] = new JsonArray(
                    Sample(WorkingSetChannel, process.WorkingSet64),
                    Sample(ManagedHeapChannel, GC.GetTotalMemory(false)),
                    Sample(CpuChannel, cpuPercent),
                    Sample(ThreadsChannel, process.Threads.Count))
            });
        }
    }

    private static JsonObject Channel(byte channelId, string name, string group, string unit, string colorHex)
        => new() { ["channelId"] = channelId, ["name"] = name, ["group"] = group, ["unit"] = unit, ["colorHex"] = colorHex };

    private async Task SendScreenshotAsync(string trigger)
    {
        if (!tools.Tree.IsLoaded)
        {
            return;
        }

        var (png, width, height) = tools.Tree.RenderPng();
        await SendAsync("session.screenshot", new JsonObject
        {
            ["frameId"] = $"frame-{Guid.NewGuid():N}",
            ["capturedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["width"] = width,
            ["height"] = height,
            ["format"] = "png",
            ["trigger"] = trigger,
            ["base64"] = Convert.ToBase64String(png)
        });
    }

    public Task LogAsync(string level, string message)
        => SendAsync("session.logs", new JsonObject
        {
            ["entries"] = new JsonArray(new JsonObject
            {
                ["timestampUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                ["streamId"] = "sdk",
                ["level"] = level,
                ["tag"] = "agent",
                ["message"] = message,
                ["processId"] = Environment.ProcessId,
                ["threadId"] = Environment.CurrentManagedThreadId
            })
        });

    private async Task<JsonObject> RequestAsync(string type, JsonObject payload, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[requestId] = reply;
        payload["requestId"] = requestId;
        await SendAsync(type, payload);
        using var registration = cancellationToken.Register(() => reply.TrySetCanceled());
        return await reply.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
    }

    private async Task SendAsync(string type, JsonObject payload)
    {
        var line = Envelope.Create(type, payload).ToJsonString();
        await writeLock.WaitAsync();
        try
        {
            await writer.WriteLineAsync(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            closed.TrySetResult(4);
        }
        finally
        {
            writeLock.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (JsonNode.Parse(line) is not JsonObject envelope || envelope["payload"] is not JsonObject payload)
                {
                    continue;
                }

                var requestId = payload["requestId"]?.GetValue<string>() ?? string.Empty;
                if (pending.TryRemove(requestId, out var waiting))
                {
                    waiting.TrySetResult(envelope);
                    continue;
                }

                switch (Envelope.TypeOf(envelope))
                {
                    case "tool.catalog.request":
                        var catalog = tools.CreateCatalog();
                        catalog["requestId"] = requestId;
                        await SendAsync("tool.catalog", catalog);
                        break;
                    case "tool.call":
                        _ = Task.Run(() => AnswerToolCallAsync(payload, requestId));
                        break;
                    case "session.disconnect":
                        closed.TrySetResult(5);
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }

        foreach (var waiting in pending.Values)
        {
            waiting.TrySetException(new IOException("The host closed the link."));
        }

        closed.TrySetResult(4);
    }

    private async Task AnswerToolCallAsync(JsonObject payload, string requestId)
    {
        var toolId = payload["toolId"]?.GetValue<string>() ?? string.Empty;
        var (type, reply) = await tools.InvokeAsync(toolId, payload["arguments"] as JsonObject ?? new JsonObject());
        reply["requestId"] = requestId;
        await SendAsync(type, reply);
        await LogAsync(type == "tool.error" ? "Warning" : "Debug", $"{toolId}: {reply["message"]}");
    }
}
