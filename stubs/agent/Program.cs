// Stand-in for a device app with the Melreto agent (stubs/agent, see README): it reads a pairing
// config exported by the Studio, finds the host by discovery, pairs over the link, registers a
// session, streams its logs, metrics, lifecycle and screenshots, and answers the remote tools on a
// sandbox folder, the SQLite files in it, the files it offers as artifacts and a visual tree read
// from a JSON file.
using System.Text.Json.Nodes;
using Melreto.Pairing;

namespace Melreto.Agent;

internal static class Program
{
    private const string Usage = """
        Usage:
          melreto-agent --config <pairing-config.json> --folder [Alias=]<dir> [options]

        Options:
          --config <file>           Pairing config exported by the Studio (required).
          --folder [Alias=]<dir>    App sandbox root; repeat for more roots, the first is the default (alias AppData).
          --tree <file>             Visual tree JSON served by the ui.* and maui.* tools and drawn as screenshots.
          --artifact <file>         A file offered through artifacts.query/artifacts.request; repeatable.
          --host <address>          Where discovery probes go (default: the config's host addresses and broadcast).
          --discovery-port <port>   Overrides the config's discovery port.
          --identity <file>         Device identity file (default <first folder>/.melreto/agent-identity.json).
          --name <text>             Client name shown in the Studio (default "Melreto Agent").
          --metrics-interval <ms>   Interval of metric samples (default 1000).
        Standard input takes commands: log <level> <text> | text <text> | state <foreground|background>
          | screenshot | clipboard <png file> | discard | quit
        """;

    public static async Task<int> Main(string[] args)
    {
        AgentOptions options;
        try
        {
            options = AgentOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Usage);
            return 1;
        }

        if (options.ShowHelp)
        {
            Console.WriteLine(Usage);
            return 0;
        }

        PairingConfigFile config;
        try
        {
            config = PairingConfigFile.Load(options.ConfigPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        var identity = DeviceIdentity.LoadOrCreate(options.IdentityPath);
        var tools = new AgentTools(options);
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        var endpoint = await Discovery.FindHostAsync(config, options, cancellation.Token);
        if (endpoint is null)
        {
            Console.Error.WriteLine($"No Melreto host answered discovery on port {options.DiscoveryPort ?? config.DiscoveryPort}.");
            return 3;
        }

        await using var link = await AgentLink.ConnectAsync(endpoint, config, identity, options, tools, cancellation.Token);
        var refusal = await link.AuthenticateAsync(cancellation.Token);
        if (refusal is not null)
        {
            Console.Error.WriteLine($"refused: {refusal}");
            return 2;
        }

        await link.RegisterSessionAsync(cancellation.Token);
        Console.WriteLine($"connected session={link.SessionId} device={identity.DeviceId}");
        return await link.RunAsync(Console.In, cancellation.Token);
    }
}

internal sealed class AgentOptions
{
    public bool ShowHelp { get; private init; }
    public string ConfigPath { get; private init; } = string.Empty;
    public IReadOnlyList<(string Alias, string Path)> Roots { get; private init; } = [];
    public string? TreePath { get; private init; }
    public IReadOnlyList<string> Artifacts { get; private init; } = [];
    public string? HostAddress { get; private init; }
    public int? DiscoveryPort { get; private init; }
    public string IdentityPath { get; private init; } = string.Empty;
    public string ClientName { get; private init; } = "Melreto Agent";
    public TimeSpan MetricsInterval { get; private init; } = TimeSpan.FromSeconds(1);

    public static AgentOptions Parse(string[] args)
    {
        var roots = new List<(string, string)>();
        var artifacts = new List<string>();
        string? config = null, tree = null, identity = null, host = null, name = null;
        int? port = null;
        var interval = 1000;
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            switch (args[i])
            {
                case "--help" or "-h": return new AgentOptions { ShowHelp = true };
                case "--config": config = Path.GetFullPath(Next()); break;
                case "--folder": roots.Add(ParseRoot(Next(), roots.Count)); break;
                case "--tree": tree = Path.GetFullPath(Next()); break;
                case "--artifact": artifacts.Add(Path.GetFullPath(Next())); break;
                case "--host": host = Next(); break;
                case "--discovery-port": port = int.Parse(Next()); break;
                case "--identity": identity = Path.GetFullPath(Next()); break;
                case "--name": name = Next(); break;
                case "--metrics-interval": interval = int.Parse(Next()); break;
                default: throw new ArgumentException($"Unknown argument '{args[i]}'.");
            }
        }

        if (config is null || roots.Count == 0)
        {
            throw new ArgumentException("--config and --folder are required.");
        }

        foreach (var (_, path) in roots)
        {
            Directory.CreateDirectory(path);
        }

        return new AgentOptions
        {
            ConfigPath = config,
            Roots = roots,
            TreePath = tree,
            Artifacts = artifacts,
            HostAddress = host,
            DiscoveryPort = port,
            IdentityPath = identity ?? Path.Combine(roots[0].Item2, ".melreto", "agent-identity.json"),
            ClientName = name ?? "Melreto Agent",
            MetricsInterval = TimeSpan.FromMilliseconds(Math.Max(100, interval))
        };
    }

    private static (string, string) ParseRoot(string value, int index)
    {
        var separator = value.IndexOf('=');
        return separator > 0
            ? (value[..separator], Path.TrimEndingDirectorySeparator(Path.GetFullPath(value[(separator + 1)..])))
            : (index == 0 ? "AppData" : $"Root{index + 1}", Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)));
    }
}

/// <summary>
/// A config export of the Studio (its compact code), read and its signature checked with the
/// host library's pairing code; the code's document also lists the host's addresses.
/// </summary>
internal sealed record PairingConfigFile(PairingConfig Config, IReadOnlyList<string> HostAddresses)
{
    public string ConfigId => Config.ConfigId;
    public string AppId => Config.AppId;
    public string AppName => Config.AppName;
    public string OneTimeToken => Config.OneTimeToken;
    public string HostId => Config.Host.HostId;
    public int DiscoveryPort => Config.Host.DiscoveryPort;
    public string HostPubKey => Config.Host.HostPubKey;
    public string HostPubKeyFingerprint => Config.Host.HostPubKeyFingerprint;
    public string ChallengePubKey => Config.Challenge.ChallengePubKey;
    public bool RequireProofOnFirstPair => Config.Challenge.RequireProofOnFirstPair;

    public static PairingConfigFile Load(string path)
    {
        var json = File.ReadAllText(path);
        var import = PairingConfigExchange.TryDeserializeImportPayload(json);
        if (import.Payload?.CachedConfig?.Config is not { } config)
        {
            throw new InvalidDataException($"{path}: {(import.IsSuccess ? "an app config without pairing material" : import.Message)}");
        }

        var code = (JsonNode.Parse(json) as JsonObject)?["code"]?.GetValue<string>();
        return new PairingConfigFile(config, PairingConfigCodeGenerator.TryDeserialize(code)?.Discovery?.HostAddresses ?? []);
    }
}
