/*
 * Turns a captured device/app profile into short display strings for a session view. Each public
 * builder reads one section of the profile and formats its optional fields into labelled
 * fragments. It passes those fragments to JoinNonEmpty, which drops blanks and joins the rest with
 * " · ". Because JoinNonEmpty yields null when nothing survives, builders chain ?? to a fixed
 * message. When the structured section is missing, they check whether raw profile JSON exists to
 * choose between a "raw payload" notice and a "nothing received" message. The OS filter value
 * comes from walking platform names in a fixed order and skipping any the platform catalog
 * resolves to "other".
 */
using Melreto.Pairing.Models;

namespace Melreto.Studio.ViewModels;

internal static class SessionDeviceProfileSummaryBuilder
{
    public static string BuildSummary(DeviceAppProfile? profile, string profileJson)
    {
        // A null profile with non-blank JSON means a payload arrived but yielded no structured
        // fields, so the message differs from the case where nothing came at all.
        if (profile is null)
        {
            return HasRawDeviceProfileJson(profileJson)
                ? "Raw device/app payload captured, but no structured fields are available."
                : "No device properties received.";
        }

        // AppId stands in only when AppName is null; a blank AppName is not replaced and simply
        // drops out of the join. The VersionName null check also covers a null App. Example:
        // AppName "Shop" and VersionName "3" give "Shop · v3".
        var app = JoinNonEmpty(
            profile.App?.AppName ?? profile.App?.AppId,
            profile.App?.VersionName is null ? null : "v" + profile.App.VersionName);
        var device = JoinNonEmpty(
            profile.Device?.Manufacturer,
            profile.Device?.Model,
            FormatFormFactor(profile.Device?.FormFactor),
            FormatVirtualDevice(profile.Device));
        var os = JoinNonEmpty(
            profile.Device?.OsName,
            profile.Device?.OsVersion);
        var runtime = JoinNonEmpty(
            profile.Runtime?.Engine?.Name,
            profile.Runtime?.Engine?.Version);

        // Sections that came back null are dropped here, so the summary holds only the parts that
        // had data; if all four are empty the generic text is shown.
        return JoinNonEmpty(app, device, os, runtime) ?? "Device properties captured.";
    }

    public static string BuildAppDetails(DeviceAppProfile? profile, string profileJson)
    {
        // Both a null profile and a profile without an App section take the raw-JSON fallback.
        if (profile?.App is null)
        {
            return BuildRawDeviceProfileFallback(profileJson, "No app metadata received.");
        }

        // Debuggable is tri-state: null adds nothing, while true or false becomes a build-type
        // label.
        return JoinNonEmpty(
                   profile.App.AppName,
                   profile.App.AppId,
                   profile.App.VersionName is null ? null : "v" + profile.App.VersionName,
                   profile.App.VersionCode is null ? null : "code " + profile.App.VersionCode,
                   profile.App.BuildNumber is null ? null : "build " + profile.App.BuildNumber,
                   profile.App.InstallSource,
                   profile.App.Debuggable.HasValue
                       ? profile.App.Debuggable.Value ? "Debug build" : "Release build"
                       : null)
               ?? "App metadata captured.";
    }

    public static string BuildDeviceDetails(DeviceAppProfile? profile, string profileJson)
    {
        if (profile?.Device is null)
        {
            return BuildRawDeviceProfileFallback(profileJson, "No device metadata received.");
        }
        // Nested joins return null when all their parts are empty, so a missing group such as
        // manufacturer/brand/model adds no separator to the outer result.
        return JoinNonEmpty(
                   JoinNonEmpty(profile.Device.Manufacturer, profile.Device.Brand, profile.Device.Model),
                   FormatFormFactor(profile.Device.FormFactor),
                   JoinNonEmpty(profile.Device.OsName, profile.Device.OsVersion),
                   profile.Device.OsBuild is null ? null : "build " + profile.Device.OsBuild,
                   profile.Device.ApiLevel.HasValue ? $"API {profile.Device.ApiLevel}" : null,
                   profile.Device.Locale,
                   profile.Device.TimeZone,
                   FormatVirtualDevice(profile.Device))
               ?? "Device metadata captured.";
    }

    /// <summary>
    /// Works on the device section alone and has no raw-JSON fallback; a null device gives the
    /// placeholder because every part comes back null.
    /// </summary>
    public static string BuildCompactDeviceSummary(DeviceProfile? device)
    {
        return JoinNonEmpty(
                   device?.Model,
                   FormatFormFactor(device?.FormFactor),
                   device?.OsName,
                   FormatVirtualDevice(device))
               ?? "No device profile captured yet.";
    }

    public static string BuildRuntimeDetails(DeviceAppProfile? profile, string profileJson)
    {
        if (profile?.Runtime is null)
        {
            return BuildRawDeviceProfileFallback(profileJson, "No runtime metadata received.");
        }

        // Stack entries whose name and version are both blank collapse to null and are filtered
        // out. The rest are joined with commas into one segment, e.g. entries (X, 2) and (Y, no
        // version) give "stack X · 2, Y". A null Stack leaves stack null, and the segment is
        // skipped.
        var stack = profile.Runtime.Stack?
            .Select(entry => JoinNonEmpty(entry.Name, entry.Version))
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .ToArray();

        return JoinNonEmpty(
                   JoinNonEmpty(profile.Runtime.Engine?.Name, profile.Runtime.Engine?.Version),
                   profile.Runtime.PrimaryVersion is null ? null : "primary " + profile.Runtime.PrimaryVersion,
                   profile.Runtime.AotEnabled.HasValue
                       ? profile.Runtime.AotEnabled.Value ? "AOT enabled" : "AOT disabled"
                       : null,
                   profile.Runtime.JitEnabled.HasValue
                       ? profile.Runtime.JitEnabled.Value ? "JIT enabled" : "JIT disabled"
                       : null,
                   stack is { Length: > 0 } ? "stack " + string.Join(", ", stack) : null)
               ?? "Runtime metadata captured.";
    }

    public static string BuildHardwareDetails(DeviceAppProfile? profile, string profileJson)
    {
        if (profile?.Device is null)
        {
            return BuildRawDeviceProfileFallback(profileJson, "No hardware metadata received.");
        }

        // Resolution is shown only when both width and height are present.
        var display = profile.Device.Display is { WidthPx: not null, HeightPx: not null }
            ? $"{profile.Device.Display.WidthPx}x{profile.Device.Display.HeightPx}"
            : null;
        // Example: 1080x2400, DensityDpi 420, RefreshRateHz 59.94 and HdrSupported true give
        // "1080x2400 · 420 dpi · 59.9 Hz · HDR"; HdrSupported false or null adds nothing.
        var density = profile.Device.Display is null
            ? null
            : JoinNonEmpty(
                display,
                profile.Device.Display.DensityDpi is null ? null : profile.Device.Display.DensityDpi + " dpi",
                profile.Device.Display.RefreshRateHz is null ? null : $"{profile.Device.Display.RefreshRateHz.Value:0.#} Hz",
                profile.Device.Display.HdrSupported == true ? "HDR" : null);

        var gpu = profile.Device.Gpu is null
            ? null
            : JoinNonEmpty(
                profile.Device.Gpu.Vendor,
                profile.Device.Gpu.Model,
                profile.Device.Gpu.FeatureLevel);

        // CPU fields form one segment; memory and storage go through FormatCapacitySummary, so
        // each shows whichever of total and free is known.
        return JoinNonEmpty(
                   JoinNonEmpty(
                       profile.Device.ChipModel,
                       profile.Device.CpuArch,
                       profile.Device.CpuCoreCount is null ? null : $"{profile.Device.CpuCoreCount} cores"),
                   FormatCapacitySummary("memory", profile.Device.MemoryTotalMb, profile.Device.MemoryFreeMb),
                   FormatCapacitySummary("storage", profile.Device.StorageTotalMb, profile.Device.StorageFreeMb),
                   density,
                   gpu)
               ?? "Hardware metadata captured.";
    }

    public static string BuildEnvironmentDetails(DeviceAppProfile? profile, string profileJson)
    {
        if (profile is null)
        {
            return BuildRawDeviceProfileFallback(profileJson, "No environment metadata received.");
        }

        // Battery, network and graphics are each null when their section is missing, so they
        // vanish from the final join.
        var battery = profile.Device?.Battery is null
            ? null
            : JoinNonEmpty(
                profile.Device.Battery.LevelPct is null ? null : $"battery {profile.Device.Battery.LevelPct}%",
                profile.Device.Battery.TemperatureC is null ? null : $"{profile.Device.Battery.TemperatureC:0.#} C");

        // DownKbps uses N0, so digits are grouped per the current culture, e.g. 12500 gives
        // "12,500 kbps down" under en-US.
        var network = profile.Device?.Network is null
            ? null
            : JoinNonEmpty(
                profile.Device.Network.EffectiveType,
                profile.Device.Network.Metered.HasValue
                    ? profile.Device.Network.Metered.Value ? "metered" : "unmetered"
                    : null,
                profile.Device.Network.RttMs is null ? null : $"{profile.Device.Network.RttMs} ms RTT",
                profile.Device.Network.DownKbps is null ? null : $"{profile.Device.Network.DownKbps:N0} kbps down");

        var graphics = profile.Graphics is null
            ? null
            : JoinNonEmpty(
                profile.Graphics.FpsTarget is null ? null : $"target {profile.Graphics.FpsTarget} FPS",
                profile.Graphics.VsyncEnabled.HasValue
                    ? profile.Graphics.VsyncEnabled.Value ? "VSync on" : "VSync off"
                    : null);

        // Unlike the other builders, an all-empty result here falls back to the raw-JSON check
        // rather than to a "captured" message.
        return JoinNonEmpty(
                   battery,
                   network,
                   graphics,
                   profile.Tags is { Count: > 0 } ? "tags " + string.Join(", ", profile.Tags) : null)
               ?? BuildRawDeviceProfileFallback(profileJson, "No environment metadata received.");
    }

    /// <summary>
    /// Returns "Unknown OS" when the profile or device is missing or both OS fields are blank.
    /// </summary>
    public static string ResolveOperatingSystemDisplay(DeviceAppProfile? profile)
        => JoinNonEmpty(profile?.Device?.OsName, profile?.Device?.OsVersion) ?? "Unknown OS";

    public static string ResolveOperatingSystemFilterValue(DeviceAppProfile? profile)
    {
        // Candidates arrive in order: OS name, then each runtime stack entry name, then engine
        // name. The first non-blank one the catalog does not resolve to "other" wins, and the
        // trimmed original text is returned, not the catalog key.
        foreach (var candidate in EnumeratePlatformCandidates(profile))
        {
            var trimmed = candidate?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) ||
                string.Equals(SessionPlatformCatalog.ResolveKey(trimmed), "other", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return trimmed;
        }

        // If every candidate was skipped, the trimmed OS name is still used even when it resolved
        // to "other"; only a blank or missing OS name yields "Unknown".
        return string.IsNullOrWhiteSpace(profile?.Device?.OsName)
            ? "Unknown"
            : profile.Device.OsName.Trim();
    }

    /// <summary>
    /// Whitespace-only JSON counts as absent.
    /// </summary>
    private static bool HasRawDeviceProfileJson(string profileJson) =>
        !string.IsNullOrWhiteSpace(profileJson);

    private static string BuildRawDeviceProfileFallback(string profileJson, string emptyMessage) =>
        HasRawDeviceProfileJson(profileJson)
            ? "Raw payload captured, but no structured metadata is available."
            : emptyMessage;

    /// <summary>
    /// There are four cases: both null gives null so the segment drops, both set gives free of
    /// total, and otherwise the known value is shown. Example: total 8192 and free 3072 give
    /// "memory 3 GB free of 8 GB".
    /// </summary>
    private static string? FormatCapacitySummary(string label, long? totalMb, long? freeMb)
    {
        if (totalMb is null && freeMb is null)
        {
            return null;
        }

        if (totalMb is not null && freeMb is not null)
        {
            return $"{label} {FormatMegabytes(freeMb.Value)} free of {FormatMegabytes(totalMb.Value)}";
        }

        if (totalMb is not null)
        {
            return $"{label} {FormatMegabytes(totalMb.Value)} total";
        }

        return $"{label} {FormatMegabytes(freeMb!.Value)} free";
    }

    private static string FormatMegabytes(long valueMb)
    {
        // Values under 1024, including zero and negatives, stay in whole MB. Larger ones are
        // divided by 1024 with at most one decimal, e.g. 1536 gives "1.5 GB" and 2048 gives "2
        // GB".
        if (valueMb < 1024)
        {
            return $"{valueMb} MB";
        }

        return $"{valueMb / 1024.0:0.#} GB";
    }

    public static string? FormatFormFactor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Input is trimmed and lowercased before matching, so " TABLET " gives "Tablet". Unlisted
        // values pass through in that normalized form, e.g. "Foldable" gives "foldable".
        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "phone" => "Phone",
            "tablet" => "Tablet",
            "desktop" => "Desktop",
            "tv" => "TV",
            "watch" => "Watch",
            "car" => "Car",
            "vr" => "VR",
            "unknown" => "Unknown form factor",
            _ => normalized
        };
    }

    public static string? FormatVirtualDevice(DeviceProfile? device)
    {
        // IsVirtual wins when set; IsEmulator is consulted only when IsVirtual is null, so
        // IsVirtual false with IsEmulator true reports a physical device.
        var isVirtual = device?.IsVirtual ?? device?.IsEmulator;
        if (isVirtual is null)
        {
            return null;
        }

        if (!isVirtual.Value)
        {
            return "Physical device";
        }

        // The Apple check runs before the Android one, so an OS name matching both is labelled
        // Simulator; names matching neither get the generic label.
        if (IsApplePlatform(device?.OsName))
        {
            return "Simulator";
        }

        return IsAndroidPlatform(device?.OsName) ? "Emulator" : "Virtual device";
    }

    /// <summary>
    /// Matching is by case-insensitive substring, so any OS name containing "mac" or "ios" counts.
    /// </summary>
    private static bool IsApplePlatform(string? osName) =>
        !string.IsNullOrWhiteSpace(osName) &&
        (osName.Contains("ios", StringComparison.OrdinalIgnoreCase) ||
         osName.Contains("maccatalyst", StringComparison.OrdinalIgnoreCase) ||
         osName.Contains("mac", StringComparison.OrdinalIgnoreCase));

    private static bool IsAndroidPlatform(string? osName) =>
        !string.IsNullOrWhiteSpace(osName) &&
        osName.Contains("android", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lazy iterator whose yield order sets the priority used by ResolveOperatingSystemFilterValue;
    /// null entries are yielded as-is for the caller to skip.
    /// </summary>
    private static IEnumerable<string?> EnumeratePlatformCandidates(DeviceAppProfile? profile)
    {
        yield return profile?.Device?.OsName;

        var stack = profile?.Runtime?.Stack;
        if (stack is { Count: > 0 })
        {
            foreach (var entry in stack)
            {
                yield return entry.Name;
            }
        }

        yield return profile?.Runtime?.Engine?.Name;
    }

    /// <summary>
    /// Drops null and whitespace-only values, trims the rest and joins them with " · ". It returns
    /// null rather than an empty string when nothing remains, which lets callers fall back with ??.
    /// </summary>
    private static string? JoinNonEmpty(params string?[] values)
    {
        var filtered = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToArray();

        return filtered.Length == 0 ? null : string.Join(" · ", filtered);
    }
}
