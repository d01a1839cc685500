using System.Text.Json.Nodes;

namespace Melreto.SimCtl;

/// <summary>
/// One simulator as simctl lists it, with the runtime key it was listed under
/// (e.g. "com.apple.CoreSimulator.SimRuntime.iOS-18-0").
/// </summary>
public sealed record SimCtlDevice(string Udid, string Name, string State, string Runtime, bool IsAvailable)
{
    public bool IsBooted => string.Equals(State, "Booted", StringComparison.Ordinal);

    internal static SimCtlDevice FromJson(string runtime, JsonObject device)
        => new(
            (string?)device["udid"] ?? string.Empty,
            (string?)device["name"] ?? string.Empty,
            (string?)device["state"] ?? string.Empty,
            runtime,
            device["isAvailable"] is JsonValue available && available.TryGetValue(out bool isAvailable) && isAvailable);
}
