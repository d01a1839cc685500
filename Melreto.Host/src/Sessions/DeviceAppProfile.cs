namespace Melreto.Pairing.Models;

/// <summary>
/// What the device app reports about itself when a session starts (<c>device-profile.json</c>).
/// Every field is optional: apps send what their platform knows.
/// </summary>
public sealed record DeviceAppProfile
{
    public DeviceApplicationProfile? App { get; init; }

    public DeviceProfile? Device { get; init; }

    public DeviceSdkProfile? Sdk { get; init; }

    public DeviceRuntimeProfile? Runtime { get; init; }

    public DeviceGraphicsProfile? Graphics { get; init; }

    public IReadOnlyList<string>? Tags { get; init; }
}

public sealed record DeviceApplicationProfile
{
    public string? AppId { get; init; }

    public string? AppName { get; init; }

    public string? VersionName { get; init; }

    public string? VersionCode { get; init; }

    public string? BuildNumber { get; init; }

    public string? InstallSource { get; init; }

    public bool? Debuggable { get; init; }
}

public sealed record DeviceProfile
{
    public string? Manufacturer { get; init; }

    public string? Brand { get; init; }

    public string? Model { get; init; }

    public string? Product { get; init; }

    public string? FormFactor { get; init; }

    public string? OsName { get; init; }

    public string? OsVersion { get; init; }

    public string? OsBuild { get; init; }

    public int? ApiLevel { get; init; }

    public string? Locale { get; init; }

    public string? TimeZone { get; init; }

    public bool? IsVirtual { get; init; }

    public bool? IsEmulator { get; init; }

    public string? ChipModel { get; init; }

    public string? CpuArch { get; init; }

    public int? CpuCoreCount { get; init; }

    public long? MemoryTotalMb { get; init; }

    public long? MemoryFreeMb { get; init; }

    public long? StorageTotalMb { get; init; }

    public long? StorageFreeMb { get; init; }

    public DeviceDisplayProfile? Display { get; init; }

    public DeviceGpuProfile? Gpu { get; init; }

    public DeviceBatteryProfile? Battery { get; init; }

    public DeviceNetworkProfile? Network { get; init; }
}

public sealed record DeviceDisplayProfile
{
    public int? WidthPx { get; init; }

    public int? HeightPx { get; init; }

    public int? DensityDpi { get; init; }

    public double? RefreshRateHz { get; init; }

    public bool? HdrSupported { get; init; }
}

public sealed record DeviceGpuProfile
{
    public string? Vendor { get; init; }

    public string? Model { get; init; }

    public string? FeatureLevel { get; init; }
}

public sealed record DeviceBatteryProfile
{
    public int? LevelPct { get; init; }

    public double? TemperatureC { get; init; }
}

public sealed record DeviceNetworkProfile
{
    public string? EffectiveType { get; init; }

    public bool? Metered { get; init; }

    public int? RttMs { get; init; }

    public double? DownKbps { get; init; }
}

public sealed record DeviceSdkProfile
{
    public string? Name { get; init; }

    public string? Version { get; init; }

    public string? Language { get; init; }
}

public sealed record DeviceRuntimeProfile
{
    public DeviceRuntimeComponent? Engine { get; init; }

    public string? PrimaryVersion { get; init; }

    public bool? AotEnabled { get; init; }

    public bool? JitEnabled { get; init; }

    public IReadOnlyList<DeviceRuntimeComponent>? Stack { get; init; }
}

public sealed record DeviceRuntimeComponent
{
    public string? Name { get; init; }

    public string? Version { get; init; }
}

public sealed record DeviceGraphicsProfile
{
    public int? FpsTarget { get; init; }

    public bool? VsyncEnabled { get; init; }
}
