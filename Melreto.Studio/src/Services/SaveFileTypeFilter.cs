using System.Collections.ObjectModel;

namespace Melreto.Studio.Services;

/// <summary>
/// The file extensions a save dialog offers, for example ".json".
/// </summary>
internal sealed class SaveFileTypeFilter<T>(params T[] fileTypes) : ReadOnlyCollection<T>(fileTypes);
