/*
 * Event data carrying one legend item view model, fixed at construction and never null.
 */
using System;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class SessionTelemetryLegendItemTappedEventArgs : EventArgs
{
    public SessionTelemetryLegendItemTappedEventArgs(SessionTelemetryLegendItemViewModel item)
    {
        // Throwing here on null spares every handler a null check on Item.
        Item = item ?? throw new ArgumentNullException(nameof(item));
    }

    public SessionTelemetryLegendItemViewModel Item { get; }
}
