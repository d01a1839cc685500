/*
 * Checks the minimum-priority filter over raw lines whose priority prefix is parsed off, so
 * messages compare without it: Error lets the error and fatal lines through, Fatal only the fatal
 * one, placing Fatal above Error.
 */
using Melreto.Studio.Logs;

namespace Melreto.Tests.Logs;

public sealed class FilteredLogSourceTests
{
    [Fact]
    public void Minimum_level_ranks_Fatal_between_Error_and_Silent()
    {
        var start = DateTimeOffset.UtcNow;
        var source = new SessionLogSource();
        source.Reset(start, new[] { "W/APP(1): slow frame", "E/APP(1): request failed", "F/APP(1): crashed" }
            .Select(message => new LogEntry { TimestampUtc = start, Message = message }).ToArray());
        var filtered = new FilteredLogSource();
        filtered.SetSource(source);

        filtered.SetCriteria(new LogFilterCriteria { MinimumPriority = LogPriority.Error });
        Assert.Equal(["request failed", "crashed"], filtered.Logs.Select(entry => entry.Message));

        filtered.SetCriteria(new LogFilterCriteria { MinimumPriority = LogPriority.Fatal });
        Assert.Equal(["crashed"], filtered.Logs.Select(entry => entry.Message));
    }
}
