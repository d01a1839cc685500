/*
 * Turns a page's next Disappearing event into a task that can be awaited.
 */
namespace Melreto.Studio.Utilities;

using Microsoft.Maui.Controls;

internal static class ModalPageExtensions
{
  public static Task WaitForModalDismissalAsync(this Page page)
  {
    ArgumentNullException.ThrowIfNull(page);

    // Continuations run asynchronously, so awaiting code does not run inside the Disappearing
    // event.
    var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    void OnDisappearing(object? sender, EventArgs e)
    {
      // The handler unsubscribes itself, so only the first disappearance completes the task.
      page.Disappearing -= OnDisappearing;
      completionSource.TrySetResult();
    }

    page.Disappearing += OnDisappearing;
    return completionSource.Task;
  }
}
