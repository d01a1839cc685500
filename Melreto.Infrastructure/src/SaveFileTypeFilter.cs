using System.Collections.ObjectModel;

namespace Melreto.Infrastructure;

/// <summary>
/// The file types a save dialog offers, e.g. <c>new SaveFileTypeFilter&lt;string&gt;(".json")</c> for
/// file extensions.
/// </summary>
public sealed class SaveFileTypeFilter<T>(params T[] fileTypes) : ReadOnlyCollection<T>(fileTypes);
