/*
 * Edits session cleanup options in a modal page bound to a draft view model. Save asks for
 * confirmation only when eligible cleanup sessions exist, then saves the draft and applies cleanup
 * through the dashboard view model. A failed apply shows an alert and leaves the page open, while
 * success, cancel or close pops the modal. A closing flag lets repeated close requests pop only
 * once.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages;

internal sealed partial class SessionCleanupOptionsPage : ContentPage
{
  private readonly DashboardViewModel dashboardViewModel;
  private bool isClosing;

  public SessionCleanupOptionsPage(
    SessionCleanupOptionsDraftViewModel viewModel,
    DashboardViewModel dashboardViewModel)
  {
    ArgumentNullException.ThrowIfNull(viewModel);
    this.dashboardViewModel = dashboardViewModel
      ?? throw new ArgumentNullException(nameof(dashboardViewModel));
    InitializeComponent();
    this.BindViewModel(viewModel);
  }

  private static IStudioDialogsService DialogsService
    => Resolver.Resolve<IStudioDialogsService>();

  /// <summary>
  /// Throws if the binding context is anything else, so handlers fail at once instead of acting on
  /// null.
  /// </summary>
  private SessionCleanupOptionsDraftViewModel ViewModel
    => BindingContext as SessionCleanupOptionsDraftViewModel
      ?? throw new InvalidOperationException(
        "SessionCleanupOptionsPage binding context was not SessionCleanupOptionsDraftViewModel.");

  private async void SaveButtonOnClicked(object? sender, EventArgs e)
  {
    if (ViewModel.HasEligibleCleanupSessions)
    {
      var confirmed = await DialogsService.ConfirmAsync(
        "Apply Session Cleanup",
        ViewModel.CleanupConfirmationMessage,
        "Save",
        "Cancel");
      if (!confirmed)
      {
        return;
      }
    }

    // The draft stays saved even if the apply below then fails.
    ViewModel.Save();
    var result = dashboardViewModel.ApplySessionAutoCleanup();
    if (!result.IsSuccess)
    {
      await DialogsService.AlertAsync(
        "Unable to Apply Cleanup",
        result.Message,
        "OK");
      return;
    }

    await CloseAsync();
  }

  private async void CancelButtonOnClicked(object? sender, EventArgs e)
    => await CloseAsync();

  private async void CloseButtonOnClicked(object? sender, EventArgs e)
    => await CloseAsync();

  private async Task CloseAsync()
  {
    if (isClosing)
    {
      return;
    }

    // Set before awaiting the pop, so a second click during it returns instead of popping another
    // page.
    isClosing = true;
    await Navigation.PopModalAsync(animated: false);
  }
}
