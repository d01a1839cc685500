using System.Globalization;
using System.Text.RegularExpressions;

namespace Melreto.Pairing;

/// <summary>
/// How long an issued config stays valid, typed as a count and a unit: "12h", "30d", "2w", "6mo",
/// "1y" (case is ignored). Months and years are calendar months and years.
/// </summary>
public readonly partial record struct PairingConfigDuration(int Count, PairingConfigDurationUnit Unit)
{
    /// <summary>
    /// The duration as an adjective, e.g. "6-month".
    /// </summary>
    public string Display => $"{Count}-{Unit.ToString().ToLowerInvariant()}";

    public DateTimeOffset AddTo(DateTimeOffset start) => Unit switch
    {
        PairingConfigDurationUnit.Hour => start.AddHours(Count),
        PairingConfigDurationUnit.Day => start.AddDays(Count),
        PairingConfigDurationUnit.Week => start.AddDays(7 * Count),
        PairingConfigDurationUnit.Month => start.AddMonths(Count),
        _ => start.AddYears(Count),
    };

    public static bool TryParse(string? input, out PairingConfigDuration duration, out string? error)
    {
        duration = default;
        error = null;
        var match = DurationPattern().Match(input?.Trim() ?? string.Empty);
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            || count <= 0)
        {
            error = $"'{input}' is not a pairing duration. Use a count and a unit, such as 12h, 30d, 2w, 6mo or 1y.";
            return false;
        }

        duration = new PairingConfigDuration(count, match.Groups[2].Value.ToLowerInvariant() switch
        {
            "h" => PairingConfigDurationUnit.Hour,
            "d" => PairingConfigDurationUnit.Day,
            "w" => PairingConfigDurationUnit.Week,
            "mo" => PairingConfigDurationUnit.Month,
            _ => PairingConfigDurationUnit.Year,
        });
        return true;
    }

    [GeneratedRegex(@"^(\d{1,4})\s*(h|d|w|mo|y)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DurationPattern();
}

public enum PairingConfigDurationUnit
{
    Hour,
    Day,
    Week,
    Month,
    Year,
}
