/*
 * Holds one analytics property as a name paired with an optional value.
 */
namespace Melreto.Studio.Analytics;

internal readonly record struct AnalyticsProperty(string Name, object? Value);
