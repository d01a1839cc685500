/*
 * Declares a record that pairs a display label with a byte size.
 */
namespace Melreto.Studio.ViewModels;

internal sealed record SessionArchiveBreakdownEntry(string Label, long SizeBytes);
