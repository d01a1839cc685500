/*
 * Immutable value snapshot of updater state: support, configuration and session flags, automatic
 * check and download settings, release channel, the latest and minimum release details, and a
 * display message.
 */
namespace Melreto.Studio.Services
{
	internal readonly record struct StudioUpdaterStatus(
		bool IsSupported,
		bool IsConfigured,
		bool IsStarted,
		bool CanCheckForUpdates,
		bool SessionInProgress,
		bool AutomaticallyChecksForUpdates,
		bool AutomaticallyDownloadsUpdates,
		StudioReleaseChannel ReleaseChannel,
		DateTimeOffset? LastUpdateCheckUtc,
		bool IsUpdateAvailable,
		bool IsUpdateRequired,
		string? LatestVersion,
		string? MinimumVersion,
		string? LatestReleaseSummary,
		Uri? LatestReleaseNotesUri,
		Uri? LatestDownloadUri,
		string StatusMessage);
}
