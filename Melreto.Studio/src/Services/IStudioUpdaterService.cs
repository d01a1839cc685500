/*
 * Controls an updater: status comes from GetStatus and StatusChanged, while start, update checks
 * and preference setters each return an OperationResult.
 */
using System;

namespace Melreto.Studio.Services;

internal interface IStudioUpdaterService
{
    event EventHandler StatusChanged;

    StudioUpdaterStatus GetStatus();

    global::Melreto.Host.OperationResult Start();

    global::Melreto.Host.OperationResult CheckForUpdates();

    global::Melreto.Host.OperationResult SetAutomaticallyChecksForUpdates(bool value);

    global::Melreto.Host.OperationResult SetAutomaticallyDownloadsUpdates(bool value);

    global::Melreto.Host.OperationResult SetReleaseChannel(StudioReleaseChannel channel);
}
