using Melreto.Host;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Services;

namespace Melreto.Studio.Pages.ToolProviders;

internal static class ToolProviderAlerts
{
    /// <summary>
    /// Shows an alert titled after the failed action; a success shows nothing, since the view
    /// model's status line already says what happened.
    /// </summary>
    public static Task ShowFailureAsync(OperationResult result, string title)
        => result.IsSuccess
            ? Task.CompletedTask
            : Resolver.Resolve<IStudioDialogsService>().AlertAsync(title, result.Message);
}
