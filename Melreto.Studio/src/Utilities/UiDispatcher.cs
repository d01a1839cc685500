/*
 * Runs an action on the main thread, inline when already there and queued otherwise. Run returns
 * without waiting. RunAsync returns a task that completes once the action has run, and on the
 * inline path an exception is thrown directly instead of through the task.
 */
namespace Melreto.Studio.Utilities;

using Microsoft.Maui.ApplicationModel;

internal static class UiDispatcher
{
  public static void Run(Action action)
  {
    ArgumentNullException.ThrowIfNull(action);

    if (MainThread.IsMainThread)
    {
      action();
      return;
    }

    MainThread.BeginInvokeOnMainThread(action);
  }

  public static Task RunAsync(Action action)
  {
    ArgumentNullException.ThrowIfNull(action);

    if (MainThread.IsMainThread)
    {
      action();
      return Task.CompletedTask;
    }

    return MainThread.InvokeOnMainThreadAsync(action);
  }
}
