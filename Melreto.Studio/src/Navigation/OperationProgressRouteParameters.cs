/*
 * Converts operation progress details to and from the string arguments of the progress dialog
 * route. BuildArguments and TryParse share the keys and the defaults "Working" and "Working...". A
 * round trip therefore yields trimmed text and a count of at least zero. Only the operation id is
 * required.
 */
using System.Globalization;

namespace Melreto.Studio.Navigation;

internal static class OperationProgressRouteParameters
{
    private const string OperationIdKey = "operationId";
    private const string TitleKey = "title";
    private const string StatusTextKey = "statusText";
    private const string TotalCountKey = "totalCount";

    public static IReadOnlyDictionary<string, string> BuildArguments(
        string operationId,
        string title,
        string statusText,
        int totalCount)
    {
        // A blank id throws. Blank text falls back to the defaults, and a negative count is
        // written as "0", in invariant culture.
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [OperationIdKey] = operationId.Trim(),
            [TitleKey] = string.IsNullOrWhiteSpace(title) ? "Working" : title.Trim(),
            [StatusTextKey] = string.IsNullOrWhiteSpace(statusText) ? "Working..." : statusText.Trim(),
            [TotalCountKey] = Math.Max(0, totalCount).ToString(CultureInfo.InvariantCulture)
        };
    }

    public static bool TryParse(
        IReadOnlyDictionary<string, string>? arguments,
        out string operationId,
        out string title,
        out string statusText,
        out int totalCount)
    {
        // The out values are preset, so callers see usable defaults even when the result is false
        // because the id is missing or blank.
        operationId = string.Empty;
        title = "Working";
        statusText = "Working...";
        totalCount = 0;

        if (arguments is null
            || !arguments.TryGetValue(OperationIdKey, out var parsedOperationId)
            || string.IsNullOrWhiteSpace(parsedOperationId))
        {
            return false;
        }

        operationId = parsedOperationId.Trim();
        if (arguments.TryGetValue(TitleKey, out var parsedTitle) && !string.IsNullOrWhiteSpace(parsedTitle))
            title = parsedTitle.Trim();
        if (arguments.TryGetValue(StatusTextKey, out var parsedStatusText) && !string.IsNullOrWhiteSpace(parsedStatusText))
            statusText = parsedStatusText.Trim();
        // An unparsable count such as "abc" keeps 0 without failing the parse, and "-5" clamps to
        // 0.
        if (arguments.TryGetValue(TotalCountKey, out var parsedCount)
            && int.TryParse(parsedCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resolvedCount))
        {
            totalCount = Math.Max(0, resolvedCount);
        }

        return true;
    }
}
