/*
 * Exercises the studio's file logging: a logger factory writing into a temporary folder, its
 * adjustable minimum level, the line formats for messages and events, which events reach
 * analytics, and the retention sweep. Each test gets a fresh folder that Dispose deletes with
 * everything in it.
 */
using Melreto.Core;
using Melreto.Studio.Analytics;
using Melreto.Studio.Logging;

namespace Melreto.Tests.Infrastructure;

public sealed class LoggingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("melreto-logs-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void Lines_at_or_above_the_minimum_level_reach_the_log_file_and_listed_events_reach_analytics()
    {
        var analytics = new RecordingAnalytics();
        var factory = new StudioApplicationLoggerFactory(folder, analytics);
        // The minimum can change on the live factory: the Info line is expected to be dropped
        // under warning, while events logged after the switch to verbose are kept.
        factory.SetMinimumLogLevel(LogLevelMapper.Map("warning"));
        ILogger log = factory.Create("Workspace");

        log.Info("below the minimum");
        log.Warning("port 45125 is taken");
        factory.SetMinimumLogLevel(LogLevelMapper.Map("verbose"));
        log.Event("studio_started", ("build", 7));
        // This event is expected only in the file; analytics records studio_started alone, so not
        // every logged event is forwarded.
        log.Event("local_only_event");
        factory.Close();

        // The file is read only after Close has ended the factory's writing.
        string text = File.ReadAllText(factory.LogFilePath);
        Assert.StartsWith(folder, factory.LogFilePath);
        Assert.DoesNotContain("below the minimum", text);
        Assert.Contains("WARNING Workspace: port 45125 is taken", text);
        Assert.Contains("event studio_started build=7", text);
        Assert.Equal(["studio_started"], analytics.Events);
        // An unknown level name falls back to Info instead of failing.
        Assert.Equal(LogLevel.Info, LogLevelMapper.Map("no such level"));
    }

    [Fact]
    public void Retention_removes_only_expired_log_files()
    {
        string expired = Path.Combine(folder, "old.log");
        string recent = Path.Combine(folder, "recent.log");
        string expiredOther = Path.Combine(folder, "old.json");
        foreach (string file in new[] { expired, recent, expiredOther })
        {
            File.WriteAllText(file, "x");
        }

        // The .log file is an hour past the retention period and the recent one an hour short of
        // it; the year-old .json file is still expected to survive, so the sweep is limited by
        // file type as well as age.
        File.SetLastWriteTimeUtc(expired, DateTime.UtcNow - LogRetentionPolicy.RetentionPeriod - TimeSpan.FromHours(1));
        File.SetLastWriteTimeUtc(expiredOther, DateTime.UtcNow.AddYears(-1));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow - LogRetentionPolicy.RetentionPeriod + TimeSpan.FromHours(1));

        LogRetentionPolicy.DeleteExpiredLogs(folder);

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(expiredOther));
    }

    /// <summary>
    /// Records the event name from both Capture overloads and ignores everything else, so the test
    /// sees exactly which events were forwarded.
    /// </summary>
    private sealed class RecordingAnalytics : IStudioAnalyticsService
    {
        public List<string> Events { get; } = new();

        public bool IsEnabled => true;

        public void Capture(string sourceTag, string eventName, IReadOnlyDictionary<string, object>? properties = null) => Events.Add(eventName);

        public void Capture(string sourceTag, string eventName, IReadOnlyList<AnalyticsProperty>? properties) => Events.Add(eventName);

        public void CapturePageView(string sourceTag, string pageName, string path, IReadOnlyDictionary<string, object>? properties = null)
        {
        }

        public void Identify(string distinctId, IReadOnlyDictionary<string, object>? properties = null)
        {
        }

        public void Reset()
        {
        }

        public Task FlushAsync() => Task.CompletedTask;
    }
}
