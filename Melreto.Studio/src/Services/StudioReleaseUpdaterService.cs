/*
 * Checks a website-hosted JSON release manifest for a newer app version and keeps the result in a
 * status record that is replaced as a whole under a lock, with StatusChanged raised after each
 * change. Start marks the service started and, on its first call with automatic checks on, queues
 * an immediate check and launches a background loop that queues an automatic check roughly every
 * six hours. Manual checks, channel switches and enabling automatic checks also go through
 * QueueUpdateCheck, which allows one session at a time and runs CheckForUpdatesAsync on the thread
 * pool. That method downloads the manifest, falls back to the public feed when the preview feed
 * returns 404, and records either the evaluated release or a failure message. Dispose cancels both
 * the in-flight check and the loop.
 */
namespace Melreto.Studio.Services
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Melreto.Host;
    using Melreto.Studio.Web;
    using Microsoft.Maui.ApplicationModel;
    using System.Runtime.InteropServices;

    internal sealed partial class StudioReleaseUpdaterService : IStudioUpdaterService, IDisposable
    {
        /// <summary>
        /// Supplies the HttpClient used for every manifest download.
        /// </summary>
        private readonly ISharedHttpClient sharedHttpClient;
        /// <summary>
        /// Base for both manifest URIs and for root-relative paths in the manifest; relative
        /// resolution follows Uri rules, so the path portion after its last slash is replaced
        /// rather than kept.
        /// </summary>
        private readonly Uri websiteBaseUri;
        /// <summary>
        /// Trimmed app version read once at construction; a null version string becomes empty and
        /// is still passed to the version policy.
        /// </summary>
        private readonly string currentVersion;
        /// <summary>
        /// Guards status, both cancellation sources and the disposed flag whenever they are changed
        /// together.
        /// </summary>
        private readonly Lock gate = new();
        /// <summary>
        /// Never mutated in place: each change builds a new value with a `with` expression, so
        /// GetStatus hands out a consistent snapshot.
        /// </summary>
        private StudioUpdaterStatus status;
        /// <summary>
        /// Source for the most recently queued check; it is replaced on each queue and cancelled by
        /// a channel switch or by Dispose.
        /// </summary>
        private CancellationTokenSource? checkCancellation;
        /// <summary>
        /// Non-null exactly while an automatic loop owns it, so it also serves as the flag that
        /// stops a second loop from starting.
        /// </summary>
        private CancellationTokenSource? automaticCheckCancellation;
        private bool disposed;

        public StudioReleaseUpdaterService(
            ISharedHttpClient sharedHttpClient,
            Uri websiteBaseUri)
        {
            this.sharedHttpClient = sharedHttpClient ?? throw new ArgumentNullException(nameof(sharedHttpClient));

            ArgumentNullException.ThrowIfNull(websiteBaseUri);

            this.websiteBaseUri = websiteBaseUri;
            currentVersion = AppInfo.Current.VersionString?.Trim() ?? string.Empty;
            status = CreateInitialStatus();
        }

        /// <summary>
        /// Raised outside the lock after every status write, including writes from thread-pool
        /// check tasks, so handlers may run off the UI thread.
        /// </summary>
        public event EventHandler? StatusChanged;

        public StudioUpdaterStatus GetStatus()
        {
            using (gate.EnterScope())
            {
                return status;
            }
        }

        public OperationResult Start()
        {
            if (disposed)
            {
                return OperationResult.Failure("Update checks have been disposed.");
            }

            var shouldRunAutomaticChecks = false;
            var shouldCheck = false;

            // The lambda runs under the lock, so both flags come from the same snapshot that is
            // written back; only the first Start with automatic checks on sets shouldCheck.
            UpdateStatus(current =>
            {
                shouldRunAutomaticChecks = current.AutomaticallyChecksForUpdates;
                shouldCheck = !current.IsStarted && current.AutomaticallyChecksForUpdates;

                return current with
                {
                    IsStarted = true,
                    StatusMessage = current.AutomaticallyChecksForUpdates
                        ? "Checking for updates."
                        : "Automatic update checks are disabled."
                };
            });

            // EnsureAutomaticCheckLoopStarted re-checks its own conditions, so repeated Start
            // calls never launch a second loop.
            if (shouldRunAutomaticChecks)
            {
                EnsureAutomaticCheckLoopStarted();
            }

            // Queues as a non-automatic check so the six-hour recency guard cannot skip the
            // startup check.
            return shouldCheck
                ? QueueUpdateCheck()
                : OperationResult.Success("Update checks started.");
        }

        public OperationResult CheckForUpdates()
        {
            if (disposed)
            {
                return OperationResult.Failure("Update checks have been disposed.");
            }

            // A manual check ignores IsStarted and the recency interval; it is skipped only while
            // another session is running.
            return QueueUpdateCheck(isAutomatic: false);
        }

        public OperationResult SetAutomaticallyChecksForUpdates(bool value)
        {
            if (disposed)
            {
                return OperationResult.Failure("Update checks have been disposed.");
            }

            var shouldCheck = false;

            UpdateStatus(current =>
            {
                // Checks immediately only once Start has run and no session is active; before
                // Start, enabling just flips the flag and Start performs the check later.
                shouldCheck = value && current.IsStarted && !current.SessionInProgress;

                return current with
                {
                    AutomaticallyChecksForUpdates = value,
                    StatusMessage = value
                        ? "Automatic update checks are enabled."
                        : "Automatic update checks are disabled."
                };
            });

            // Before Start, EnsureAutomaticCheckLoopStarted returns without doing anything because
            // IsStarted is false.
            if (value)
            {
                EnsureAutomaticCheckLoopStarted();
            }
            else
            {
                StopAutomaticCheckLoop();
            }

            // The follow-up check is non-automatic so that re-enabling does not wait out the
            // interval left from an earlier check.
            return shouldCheck
                ? QueueUpdateCheck(isAutomatic: false)
                : OperationResult.Success(value
                    ? "Automatic update checks enabled."
                    : "Automatic update checks disabled.");
        }

        /// <summary>
        /// Has no disposed guard; it forces the flag to false whatever the argument is and raises
        /// StatusChanged, and only a request to enable returns Failure.
        /// </summary>
        public OperationResult SetAutomaticallyDownloadsUpdates(bool value)
        {
            UpdateStatus(current => current with
            {
                AutomaticallyDownloadsUpdates = false,
                StatusMessage = "Automatic update downloads are not available yet."
            });

            return value
                ? OperationResult.Failure("Automatic update downloads are not available yet.")
                : OperationResult.Success("Automatic update downloads disabled.");
        }

        public OperationResult SetReleaseChannel(StudioReleaseChannel channel)
        {
            if (disposed)
            {
                return OperationResult.Failure("Update checks have been disposed.");
            }

            var shouldCheck = false;

            using (gate.EnterScope())
            {
                // Decided before the reset below, from the started and automatic-check flags
                // alone; a session running on the old channel does not block it.
                shouldCheck = status.IsStarted && status.AutomaticallyChecksForUpdates;

                // Cancels the check running on the old channel; its task swallows the cancellation
                // and writes nothing, so the session flags are cleared here instead.
                checkCancellation?.Cancel();
                checkCancellation?.Dispose();
                checkCancellation = null;

                // Clears every release field so results from the old channel are never shown, and
                // sets SessionInProgress to false so the QueueUpdateCheck below is not refused.
                status = status with
                {
                    ReleaseChannel = channel,
                    CanCheckForUpdates = true,
                    SessionInProgress = false,
                    IsUpdateAvailable = false,
                    IsUpdateRequired = false,
                    LatestVersion = string.Empty,
                    MinimumVersion = string.Empty,
                    LatestReleaseSummary = string.Empty,
                    LatestReleaseNotesUri = null,
                    LatestDownloadUri = null,
                    StatusMessage = "Using the " + GetReleaseChannelDisplayName(channel) + " update channel."
                };
            }

            StatusChanged?.Invoke(this, EventArgs.Empty);

            if (shouldCheck)
            {
                // Has no effect if a loop is already running; otherwise it starts one now that
                // automatic checks apply to the new channel.
                EnsureAutomaticCheckLoopStarted();
                return QueueUpdateCheck(isAutomatic: false);
            }

            return OperationResult.Success("Update channel set to " + GetReleaseChannelDisplayName(channel) + ".");
        }

        /// <summary>
        /// Swaps both sources out under the lock and cancels them after releasing it; a second call
        /// returns early.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource? cancellation;
            CancellationTokenSource? automaticCancellation;

            using (gate.EnterScope())
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                cancellation = checkCancellation;
                checkCancellation = null;
                automaticCancellation = automaticCheckCancellation;
                automaticCheckCancellation = null;
            }

            cancellation?.Cancel();
            cancellation?.Dispose();
            // The loop's source is only cancelled here, because RunAutomaticCheckLoopAsync owns it
            // and disposes it in its finally block.
            automaticCancellation?.Cancel();
        }

        /// <summary>
        /// The returned result only reports whether a check was queued; the check's outcome arrives
        /// later through status and StatusChanged.
        /// </summary>
        private OperationResult QueueUpdateCheck(bool isAutomatic = false)
        {
            CancellationToken token;

            using (gate.EnterScope())
            {
                if (disposed)
                {
                    return OperationResult.Failure("Update checks have been disposed.");
                }

                if (isAutomatic)
                {
                    if (!status.IsStarted || !status.AutomaticallyChecksForUpdates)
                    {
                        return OperationResult.Success("Automatic update checks are disabled.");
                    }

                    // Example: with the last check two hours ago, 2h is less than the 6h interval,
                    // so an automatic request is skipped; failed checks also set
                    // LastUpdateCheckUtc and count toward this guard.
                    if (status.LastUpdateCheckUtc != null
                        && DateTimeOffset.UtcNow - status.LastUpdateCheckUtc.Value < AutomaticCheckInterval)
                    {
                        return OperationResult.Success("A recent update check has already run.");
                    }
                }

                // Keeps at most one session in flight; SessionInProgress is cleared again by
                // ApplyReleaseManifest, SetUpdateCheckFailed or SetReleaseChannel.
                if (status.SessionInProgress)
                {
                    return OperationResult.Success("Update check already in progress.");
                }

                // Replaces the source left from the previous check so each session gets a fresh
                // token that a later channel switch or Dispose can cancel.
                checkCancellation?.Cancel();
                checkCancellation?.Dispose();
                checkCancellation = new CancellationTokenSource();
                token = checkCancellation.Token;
                // CanCheckForUpdates stays false while the session runs.
                status = status with
                {
                    IsConfigured = true,
                    CanCheckForUpdates = false,
                    SessionInProgress = true,
                    StatusMessage = "Checking " + GetReleaseChannelDisplayName(status.ReleaseChannel) + " updates."
                };
            }

            StatusChanged?.Invoke(this, EventArgs.Empty);

            // The task is not awaited; exceptions inside CheckForUpdatesAsync are caught there and
            // turned into status messages.
            _ = Task.Run(() => CheckForUpdatesAsync(token), token);
            return OperationResult.Success("Update check started.");
        }

        /// <summary>
        /// Starts a loop only when the service is started, automatic checks are on, the service is
        /// not disposed and no loop currently owns a source.
        /// </summary>
        private void EnsureAutomaticCheckLoopStarted()
        {
            CancellationTokenSource? cancellation;

            using (gate.EnterScope())
            {
                if (disposed
                    || automaticCheckCancellation != null
                    || !status.IsStarted
                    || !status.AutomaticallyChecksForUpdates)
                {
                    return;
                }

                cancellation = new CancellationTokenSource();
                automaticCheckCancellation = cancellation;
            }

            // The loop receives the source itself rather than only its token, so it can compare
            // identity and dispose it when it ends.
            _ = Task.Run(() => RunAutomaticCheckLoopAsync(cancellation));
        }

        /// <summary>
        /// Clears the field before cancelling, so a new loop may start at once while the old one
        /// winds down.
        /// </summary>
        private void StopAutomaticCheckLoop()
        {
            CancellationTokenSource? cancellation;

            using (gate.EnterScope())
            {
                cancellation = automaticCheckCancellation;
                automaticCheckCancellation = null;
            }

            cancellation?.Cancel();
        }

        /// <summary>
        /// Waits first and then queues, so the loop's first check comes about six hours after it
        /// starts; the immediate check comes from Start or the caller instead.
        /// </summary>
        private async Task RunAutomaticCheckLoopAsync(CancellationTokenSource cancellation)
        {
            var cancellationToken = cancellation.Token;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Cancellation makes Task.Delay throw, and the catch below swallows it only
                    // when this loop's own source was cancelled. Example: if a manual check ran
                    // five hours before the delay ends, the queued automatic check is refused as
                    // recent, and the next attempt comes one more delay later.
                    await Task.Delay(CreateAutomaticCheckDelay(), cancellationToken).ConfigureAwait(false);
                    QueueUpdateCheck(isAutomatic: true);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            finally
            {
                // The identity check stops a finishing old loop from clearing the field after a
                // newer loop has already taken it over.
                using (gate.EnterScope())
                {
                    if (automaticCheckCancellation == cancellation)
                    {
                        automaticCheckCancellation = null;
                    }
                }

                cancellation.Dispose();
            }
        }

        private async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
        {
            // The channel is read once under the lock, so a channel switch mid-check does not
            // change which feed or label this check uses.
            var releaseChannel = GetCurrentReleaseChannel();

            // Cancellation writes nothing to status; SetReleaseChannel resets the session flags
            // itself before it cancels.
            try
            {
                var releaseManifestUri = BuildReleaseManifestUri(releaseChannel);
                var release = await DownloadReleaseManifestAsync(releaseManifestUri, cancellationToken);
                ApplyReleaseManifest(release, releaseChannel, releaseManifestUri);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (StudioReleaseManifestNotFoundException) when (releaseChannel == StudioReleaseChannel.Preview)
            {
                // Only a 404 on the preview feed triggers the fallback; every other failure on
                // either channel is reported directly.
                await ApplyPublicReleaseFallbackAsync(cancellationToken);
            }
            catch (StudioReleaseManifestNotFoundException exception)
            {
                SetUpdateCheckFailed("The " + GetReleaseChannelDisplayName(releaseChannel) + " update feed was not found at " + exception.ReleaseManifestUri + ".");
            }
            catch (StudioReleaseRequestFailedException exception)
            {
                // The status code is cast to its number, so the message reads, for example, HTTP
                // 503 followed by the server's reason phrase.
                SetUpdateCheckFailed("Unable to check " + GetReleaseChannelDisplayName(releaseChannel) + " updates: HTTP " + (int)exception.StatusCode + " " + exception.ReasonPhrase + ".");
            }
            catch (Exception exception)
            {
                // Also catches JSON parsing errors and the empty-manifest error thrown by
                // DownloadReleaseManifestAsync.
                SetUpdateCheckFailed("Unable to check for updates: " + exception.Message);
            }
        }

        /// <summary>
        /// Evaluates the public manifest and labels the result with the public channel, but status
        /// keeps Preview as its ReleaseChannel because ApplyReleaseManifest never writes that
        /// field.
        /// </summary>
        private async Task ApplyPublicReleaseFallbackAsync(CancellationToken cancellationToken)
        {
            try
            {
                var publicManifestUri = BuildReleaseManifestUri(StudioReleaseChannel.Public);
                var release = await DownloadReleaseManifestAsync(publicManifestUri, cancellationToken);
                ApplyReleaseManifest(release, StudioReleaseChannel.Public, publicManifestUri, "Preview update feed was not found.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (StudioReleaseManifestNotFoundException exception)
            {
                SetUpdateCheckFailed("Preview update feed was not found, and the public update feed was not found at " + exception.ReleaseManifestUri + ".");
            }
            catch (StudioReleaseRequestFailedException exception)
            {
                SetUpdateCheckFailed("Preview update feed was not found, and the public update check failed: HTTP " + (int)exception.StatusCode + " " + exception.ReasonPhrase + ".");
            }
            catch (Exception exception)
            {
                SetUpdateCheckFailed("Preview update feed was not found, and the public update check failed: " + exception.Message);
            }
        }

        private async Task<StudioReleaseManifest> DownloadReleaseManifestAsync(Uri releaseManifestUri, CancellationToken cancellationToken)
        {
            // Adds a timestamp query parameter so that HTTP caches do not return an older
            // manifest.
            var requestUri = AppendCacheBuster(releaseManifestUri);

            using var response = await sharedHttpClient.HttpClient.GetAsync(requestUri, cancellationToken);

            // A 404 gets its own exception type because CheckForUpdatesAsync uses it to decide on
            // the public fallback.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new StudioReleaseManifestNotFoundException(releaseManifestUri);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new StudioReleaseRequestFailedException(
                    releaseManifestUri,
                    response.StatusCode,
                    response.ReasonPhrase);
            }

            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

            // Deserialize returns null when the body is the JSON literal null, which is turned
            // into an exception; property names match case-insensitively.
            return JsonSerializer.Deserialize<StudioReleaseManifest>(responseJson, ReleaseJsonOptions)
                ?? throw new InvalidOperationException("Release manifest was empty.");
        }

        private void ApplyReleaseManifest(StudioReleaseManifest release, StudioReleaseChannel releaseChannel, Uri releaseManifestUri, string statusMessagePrefix = "")
        {
            var releaseUpdate = StudioReleaseUpdatePolicy.Evaluate(currentVersion, release.Version, release.MinimumVersion);
            var download = SelectDownload(release.Downloads);
            // A relative download URL resolves against the manifest URI of the channel stored in
            // status at this moment, not against the releaseChannel argument.
            var downloadUri = TryResolveUri(download?.Url);
            // A release-notes path takes precedence and resolves relative to the manifest it came
            // from; the URL field is used only when the path is missing or fails to resolve.
            var releaseNotesUri = TryResolveUri(release.ReleaseNotesPath, releaseManifestUri)
                ?? TryResolveUri(release.ReleaseNotesUrl);

            // A required update outranks an available one, which in turn outranks the up-to-date
            // message.
            var statusMessage = releaseUpdate.IsUpdateRequired
                ? "Melreto v" + releaseUpdate.MinimumVersion + " or later is required."
                : releaseUpdate.IsUpdateAvailable
                    ? $"Melreto v{releaseUpdate.LatestVersion} is available on the {GetReleaseChannelDisplayName(releaseChannel)} channel."
                    : $"Melreto is up to date. Latest {GetReleaseChannelDisplayName(releaseChannel)} release is v{releaseUpdate.LatestVersion}.";

            if (!string.IsNullOrWhiteSpace(statusMessagePrefix))
            {
                statusMessage = statusMessagePrefix + " " + statusMessage;
            }

            // Setting LastUpdateCheckUtc here starts the six-hour window that QueueUpdateCheck
            // uses to skip automatic checks.
            UpdateStatus(current => current with
            {
                CanCheckForUpdates = true,
                SessionInProgress = false,
                LastUpdateCheckUtc = DateTimeOffset.UtcNow,
                IsUpdateAvailable = releaseUpdate.IsUpdateAvailable,
                IsUpdateRequired = releaseUpdate.IsUpdateRequired,
                LatestVersion = releaseUpdate.LatestVersion,
                MinimumVersion = releaseUpdate.MinimumVersion,
                LatestReleaseSummary = release.Summary?.Trim() ?? string.Empty,
                LatestDownloadUri = downloadUri,
                LatestReleaseNotesUri = releaseNotesUri,
                StatusMessage = statusMessage
            });
        }

        /// <summary>
        /// Keeps the release fields from the previous successful check and only resets the session
        /// flags, the timestamp and the message.
        /// </summary>
        private void SetUpdateCheckFailed(string message)
        {
            UpdateStatus(current => current with
            {
                CanCheckForUpdates = true,
                SessionInProgress = false,
                LastUpdateCheckUtc = DateTimeOffset.UtcNow,
                StatusMessage = message
            });
        }

        /// <summary>
        /// The updater runs while the lock is held, so it must be short; the event is raised after
        /// the lock is released, even if the updater returns an unchanged value.
        /// </summary>
        private void UpdateStatus(Func<StudioUpdaterStatus, StudioUpdaterStatus> updater)
        {
            ArgumentNullException.ThrowIfNull(updater);

            using (gate.EnterScope())
            {
                status = updater(status);
            }

            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// CanCheckForUpdates starts as false and becomes true once a check finishes or a channel
        /// is set.
        /// </summary>
        private StudioUpdaterStatus CreateInitialStatus()
        {
            // IsStarted starts as false, so the first Start queues the immediate check. Until then
            // automatic checks, and a check on enabling them or switching channels, wait for Start.
            return new StudioUpdaterStatus(
                IsStarted: false,
                IsConfigured: true,
                CanCheckForUpdates: false,
                AutomaticallyChecksForUpdates: true,
                AutomaticallyDownloadsUpdates: false,
                IsSupported: true,
                SessionInProgress: false,
                ReleaseChannel: StudioReleaseChannel.Public,
                LastUpdateCheckUtc: null,
                IsUpdateAvailable: false,
                IsUpdateRequired: false,
                LatestVersion: string.Empty,
                MinimumVersion: string.Empty,
                LatestReleaseSummary: string.Empty,
                LatestDownloadUri: null,
                LatestReleaseNotesUri: null,
                StatusMessage: "Update checks have not run.");
        }

        /// <summary>
        /// Prefers an exact runtime-identifier match, then a platform match, then the first entry.
        /// Example: on an Arm64 machine, entries with rid osx-x64 and then osx-arm64 yield the
        /// second one.
        /// </summary>
        private StudioReleaseDownload? SelectDownload(IReadOnlyList<StudioReleaseDownload> downloads)
        {
            if (downloads.Count == 0)
            {
                return null;
            }

            var preferredRid = GetPreferredRuntimeIdentifier();
            var platform = GetPlatformName();

            return downloads.FirstOrDefault(download => string.Equals(download.Rid, preferredRid, StringComparison.OrdinalIgnoreCase))
                ?? downloads.FirstOrDefault(download => string.Equals(download.Platform, platform, StringComparison.OrdinalIgnoreCase))
                ?? downloads[0];
        }

        private Uri? TryResolveUri(string? value, Uri? baseUri = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            // A leading slash means the path is resolved under websiteBaseUri; other relative
            // values use the given base or, when none is given, the current channel's manifest
            // URI.
            var resolveBase = trimmed.StartsWith("/", StringComparison.Ordinal)
                ? websiteBaseUri
                : baseUri ?? BuildReleaseManifestUri(GetCurrentReleaseChannel());
            // Absolute URLs are returned unchanged; a value that starts with a slash is never
            // treated as absolute here.
            if (!trimmed.StartsWith("/", StringComparison.Ordinal)
                && Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri))
            {
                return absoluteUri;
            }

            // The leading slash is removed so the path joins under the base URI's path instead of
            // the host root. Example: notes.html against preview/release.json resolves to
            // preview/notes.html under the website base.
            return Uri.TryCreate(resolveBase, trimmed.TrimStart('/'), out var resolvedUri)
                ? resolvedUri
                : null;
        }

        private StudioReleaseChannel GetCurrentReleaseChannel()
        {
            using (gate.EnterScope())
            {
                return status.ReleaseChannel;
            }
        }

        /// <summary>
        /// Preview and public manifests sit at fixed relative paths under websiteBaseUri.
        /// </summary>
        private Uri BuildReleaseManifestUri(StudioReleaseChannel channel)
        {
            return channel == StudioReleaseChannel.Preview
                ? new Uri(websiteBaseUri, "preview/release.json")
                : new Uri(websiteBaseUri, "release.json");
        }

        private static string GetReleaseChannelDisplayName(StudioReleaseChannel channel)
        {
            return channel == StudioReleaseChannel.Preview
                ? "preview"
                : "public";
        }

        private static Uri AppendCacheBuster(Uri uri)
        {
            // Uses an ampersand when the URI already has a query. Example: a manifest URI with no
            // query gets a question mark, then t= and the current Unix time in seconds.
            var separator = string.IsNullOrWhiteSpace(uri.Query) ? "?" : "&";
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new Uri($"{uri}{separator}t={timestamp}");
        }

        private static string GetPreferredRuntimeIdentifier()
        {
            // Every architecture other than X64 maps to osx-arm64, and X64 maps to osx-x64.
            return RuntimeInformation.OSArchitecture != Architecture.X64
                ? "osx-arm64"
                : "osx-x64";
        }

        private static string GetPlatformName()
        {
            // Matched case-insensitively against each download's platform field when no runtime
            // identifier matches.
            return "macos";
        }

        /// <summary>
        /// Missing JSON properties keep their defaults: empty strings, null for the optional
        /// fields, and an empty downloads list.
        /// </summary>
        private sealed class StudioReleaseManifest
        {
            [JsonPropertyName("version")]
            public string Version { get; set; } = string.Empty;

            [JsonPropertyName("minimumVersion")]
            public string? MinimumVersion { get; set; }

            [JsonPropertyName("summary")]
            public string Summary { get; set; } = string.Empty;

            [JsonPropertyName("channel")]
            public string? Channel { get; set; }

            [JsonPropertyName("buildId")]
            public string? BuildId { get; set; }

            [JsonPropertyName("releaseNotesPath")]
            public string? ReleaseNotesPath { get; set; }

            [JsonPropertyName("releaseNotesUrl")]
            public string? ReleaseNotesUrl { get; set; }

            [JsonPropertyName("downloads")]
            public List<StudioReleaseDownload> Downloads { get; set; } = [];
        }

        private sealed class StudioReleaseDownload
        {
            [JsonPropertyName("platform")]
            public string Platform { get; set; } = string.Empty;

            [JsonPropertyName("rid")]
            public string Rid { get; set; } = string.Empty;

            [JsonPropertyName("url")]
            public string Url { get; set; } = string.Empty;
        }

        /// <summary>
        /// Shared by every manifest download so the options object is built only once.
        /// </summary>
        private static readonly JsonSerializerOptions ReleaseJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Serves both as the base delay of the automatic loop and as the minimum age a previous
        /// check must reach before an automatic check runs.
        /// </summary>
        private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// CreateAutomaticCheckDelay adds a random part of this window to the loop's delay.
        /// </summary>
        private static readonly TimeSpan AutomaticCheckJitterWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// NextDouble falls in [0, 1), so the delay lies between 6h and just under 6h05m. Example:
        /// 0.5 gives 6h02m30s.
        /// </summary>
        private static TimeSpan CreateAutomaticCheckDelay() =>
            AutomaticCheckInterval + AutomaticCheckJitterWindow * Random.Shared.NextDouble();

        /// <summary>
        /// Carries the manifest URI for the not-found messages; because it derives from
        /// InvalidOperationException, the specific catch blocks must come before the general
        /// Exception catch.
        /// </summary>
        private sealed class StudioReleaseManifestNotFoundException(Uri releaseManifestUri) : InvalidOperationException
        {
            public Uri ReleaseManifestUri { get; } = releaseManifestUri;
        }

        /// <summary>
        /// Carries the HTTP status and reason phrase so the failure message can show them.
        /// </summary>
        private sealed class StudioReleaseRequestFailedException(
            Uri releaseManifestUri,
            System.Net.HttpStatusCode statusCode,
            string? reasonPhrase) : InvalidOperationException
        {
            public Uri ReleaseManifestUri { get; } = releaseManifestUri;

            public System.Net.HttpStatusCode StatusCode { get; } = statusCode;

            public string? ReasonPhrase { get; } = reasonPhrase;
        }
    }
}
