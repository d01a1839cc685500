/*
 * Groups the selected host and config details with host and network names into one immutable
 * value.
 */
using System.Collections.Generic;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Equality checks every field, but the host list uses its own Equals rather than comparing items.
/// </summary>
internal readonly record struct QrPayloadSnapshot(
    string SelectedHostAddress,
    string SelectedConfigId,
    string SelectedConfigJson,
    string CompactCode,
    bool IsTeamSynced,
    IReadOnlyList<string> HostAddresses,
    string HostName,
    string WifiName);
