/*
 * An initializable coordinator that extends IDisposable, so its owner must dispose it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface IStudioNotificationCoordinator : IDisposable
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
