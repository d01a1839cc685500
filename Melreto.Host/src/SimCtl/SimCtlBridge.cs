using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Melreto.SimCtl;

/// <summary>
/// Runs Xcode's simulator tool through `xcrun simctl`. With a developer folder given, xcrun is told
/// to use it (DEVELOPER_DIR); without one, it uses the folder chosen by xcode-select.
/// </summary>
public sealed class SimCtlBridge(string? developerDirectory = null)
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(15);

    public string? DeveloperDirectory { get; } = string.IsNullOrWhiteSpace(developerDirectory) ? null : developerDirectory.Trim();

    /// <summary>
    /// The developer folder that holds simctl, e.g. "/Applications/Xcode.app/Contents/Developer"
    /// for "/Applications/Xcode.app/Contents/Developer/usr/bin/simctl".
    /// </summary>
    public async Task<string> FindDeveloperDirectoryAsync(CancellationToken cancellationToken = default)
    {
        string simctlPath = (await RunXcrunAsync(["--find", "simctl"], cancellationToken)).Trim();
        string suffix = Path.Combine("usr", "bin", "simctl");
        return simctlPath.EndsWith(suffix, StringComparison.Ordinal)
            ? Path.TrimEndingDirectorySeparator(simctlPath[..^suffix.Length])
            : Path.GetDirectoryName(simctlPath) ?? simctlPath;
    }

    /// <summary>
    /// Lists every simulator of every runtime from `simctl list devices --json`.
    /// </summary>
    public async Task<IReadOnlyList<SimCtlDevice>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        string json = await RunXcrunAsync(["simctl", "list", "devices", "--json"], cancellationToken);
        if (JsonNode.Parse(json)?["devices"] is not JsonObject runtimes)
        {
            throw new InvalidOperationException("simctl did not list any device runtimes.");
        }

        return runtimes
            .Where(runtime => runtime.Value is JsonArray)
            .SelectMany(runtime => runtime.Value!.AsArray().OfType<JsonObject>().Select(device => SimCtlDevice.FromJson(runtime.Key, device)))
            .ToArray();
    }

    /// <summary>
    /// Throws InvalidOperationException with a message fit for the user when xcrun is missing,
    /// fails or hangs.
    /// </summary>
    private async Task<string> RunXcrunAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("xcrun", arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (DeveloperDirectory is not null)
        {
            startInfo.Environment["DEVELOPER_DIR"] = DeveloperDirectory;
        }

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new Win32Exception("xcrun did not start.");
        }
        catch (Win32Exception)
        {
            throw new InvalidOperationException("xcrun was not found. Install Xcode and its command line tools.");
        }

        using (process)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(CommandTimeout);
            Task<string> standardOutput = process.StandardOutput.ReadToEndAsync(timeout.Token);
            Task<string> standardError = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException($"xcrun did not finish within {CommandTimeout.TotalSeconds:0} seconds.");
            }

            return process.ExitCode == 0
                ? await standardOutput
                : throw new InvalidOperationException($"xcrun {string.Join(' ', arguments)} failed: {(await standardError).Trim()}");
        }
    }
}
