/*
 * Two analysis kinds; FpsDrop is the default zero value.
 */
using Melreto.Core;

namespace Melreto.Studio.ViewModels;

internal enum TelemetryAnalysisKind
{
    FpsDrop,
    MemorySpike
}
