/*
 * Checks that the release updater reads a JSON release feed served by a local cloud service.
 * First, a newer version with a low minimum must give an optional update, with its download link
 * resolved against the site. Then a minimum above the running version must make the update
 * required. CheckAsync waits on StatusChanged until a check has finished, because Start and
 * CheckForUpdates return before the check completes.
 */
using Melreto.Studio.Services;
using Melreto.Studio.Web;
using Melreto.Stubs.Apple;
using Melreto.Stubs.Cloud;

namespace Melreto.Tests.Cloud;

[Collection(GlobalStateCollection.Name)]
public sealed class ReleaseUpdaterTests
{
    [Fact]
    public async Task UpdateCheckReportsAvailableThenRequiredUpdateFromTheFeed()
    {
        var feed = Directory.CreateTempSubdirectory("melreto-feed-");
        await using var cloud = await CloudStandIn.StartAsync(new CloudStandInOptions { ReleaseFolder = feed.FullName });
        StandInEssentials.Install();
        using var updater = new StudioReleaseUpdaterService(new SharedHttpClient(), cloud.BaseUri);

        // Version 999.0.0 with minimum 0.0.1 makes the update newer than the running studio but
        // not required.
        await File.WriteAllTextAsync(Path.Combine(feed.FullName, "release.json"), """{"version":"999.0.0","minimumVersion":"0.0.1","downloads":[{"url":"/downloads/studio.dmg"}]}""");
        // Start on a new updater runs the first automatic check at once.
        var available = await CheckAsync(updater, updater.Start);
        Assert.True(available.IsUpdateAvailable, available.StatusMessage);
        Assert.False(available.IsUpdateRequired);
        // A root-relative download path resolves against the site, not as a local file.
        Assert.Equal(new Uri(cloud.BaseUri, "downloads/studio.dmg"), available.LatestDownloadUri);

        // The rewritten feed drops the downloads and raises the minimum to 998.0.0, so the same
        // updater must now report a required update.
        await File.WriteAllTextAsync(Path.Combine(feed.FullName, "release.json"), """{"version":"999.0.0","minimumVersion":"998.0.0"}""");
        var required = await CheckAsync(updater, updater.CheckForUpdates);
        Assert.True(required.IsUpdateRequired, required.StatusMessage);
        Assert.Equal("998.0.0", required.MinimumVersion);
    }

    private static async Task<StudioUpdaterStatus> CheckAsync(StudioReleaseUpdaterService updater, Func<Melreto.Host.OperationResult> check)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // StatusChanged.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler handler = (_, _) =>
        {
            // Intermediate notifications are ignored, and the wait ends only on a status with no
            // session running and a recorded check time.
            if (updater.GetStatus() is { SessionInProgress: false, LastUpdateCheckUtc: not null })
            {
                finished.TrySetResult();
            }
        };
        // The handler is attached before the check starts, so an early status change is not
        // missed.
        updater.StatusChanged += handler;
        Assert.True(check().IsSuccess);
        // WaitAsync throws after ten seconds instead of letting the test hang.
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));
        updater.StatusChanged -= handler;
        return updater.GetStatus();
    }
}
