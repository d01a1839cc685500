/*
 * Three marker tones; Success is the default zero value.
 */
using Melreto.Core;

namespace Melreto.Studio.ViewModels;

internal enum SessionSummaryMarkerTone
{
    Success,
    Warning,
    Danger
}
