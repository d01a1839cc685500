using Melreto.Core;
using Melreto.Studio.Commands;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Kinds of telemetry analysis Studio can run.
/// </summary>
internal enum TelemetryAnalysisKind
{
    FpsDrop,
    MemorySpike
}
