/*
 * Shows notifications given an identifier, title and body, and also exposes an asynchronous
 * InitializeAsync method.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melreto.Studio.Services;

internal interface IStudioNotificationService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task ShowAsync(
        string identifier,
        string title,
        string body,
        CancellationToken cancellationToken = default);
}
