namespace Melreto.Studio.Utilities;

internal static class UiDispatcher
{
  /// <summary>
  /// On the main thread (or before the app has a dispatcher) the action runs synchronously; from
  /// any other thread it is queued on the app's dispatcher and this call returns at once.
  /// </summary>
  public static void Run(Action action)
  {
    ArgumentNullException.ThrowIfNull(action);

    var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
    if (dispatcher is null || !dispatcher.IsDispatchRequired)
    {
      action();
      return;
    }

    dispatcher.Dispatch(action);
  }

  /// <summary>
  /// Same as Run, but the returned task completes after the action has run on the main thread.
  /// </summary>
  public static Task RunAsync(Action action)
  {
    ArgumentNullException.ThrowIfNull(action);

    var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
    if (dispatcher is null || !dispatcher.IsDispatchRequired)
    {
      action();
      return Task.CompletedTask;
    }

    return dispatcher.DispatchAsync(action);
  }
}
