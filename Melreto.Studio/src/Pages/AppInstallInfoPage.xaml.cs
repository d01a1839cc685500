/*
 * Shows install details in a sheet that slides and fades in from the right each time the page
 * appears, after the view model refreshes. The copy button puts the view model's clipboard text on
 * the system clipboard, or shows an alert when that text is blank. The close button and the back
 * button share one close path that animates the sheet out and then pops navigation.
 */
using System;
using System.Threading.Tasks;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.Routing;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Melreto.Studio.Pages;

/// <summary>
/// Custom right-side install details pane.
/// </summary>
internal sealed partial class AppInstallInfoPage : ContentPage
{
	/// <summary>
	/// Duration, in milliseconds, of both the open and the close animations.
	/// </summary>
	private const uint SheetAnimationDuration = 180;
	/// <summary>
	/// Offset to the right where the sheet starts before opening and ends after closing.
	/// </summary>
	private const double SheetHiddenTranslationX = 720;

	/// <summary>
	/// Set on the first close and never cleared, so repeated close requests do nothing.
	/// </summary>
	private bool isClosing;

	private static IStudioDialogsService DialogsService => Resolver.Resolve<IStudioDialogsService>();

	private AppInstallInfoViewModel ViewModel =>
		BindingContext as AppInstallInfoViewModel ?? throw new InvalidOperationException("AppInstallInfoPage binding context was not AppInstallInfoViewModel.");

	public AppInstallInfoPage()
	{
		InitializeComponent();
		this.BindViewModel();
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		ViewModel.Refresh();
		await Task.Yield();

		sheetBorder.TranslationX = SheetHiddenTranslationX;
		sheetBorder.Opacity = 0;
		await Task.WhenAll(
			sheetBorder.TranslateToAsync(0, 0, SheetAnimationDuration, Easing.CubicOut),
			sheetBorder.FadeToAsync(1, SheetAnimationDuration, Easing.CubicOut));
	}

	protected override bool OnBackButtonPressed()
	{
		// Starts the animated close without waiting for it; returning true stops the default back
		// navigation.
		_ = CloseAsync();
		return true;
	}

	private async void CloseButtonOnClicked(object? sender, EventArgs e)
	{
		await CloseAsync();
	}

	private async void CopyButtonOnClicked(object? sender, EventArgs e)
	{
		var text = ViewModel.BuildClipboardText();
		if (string.IsNullOrWhiteSpace(text))
		{
			await DialogsService.AlertAsync("Unable to Copy Install Details", "No install details are available.");
			return;
		}

		await Clipboard.Default.SetTextAsync(text);
	}

	private async Task CloseAsync()
	{
		if (isClosing)
		{
			return;
		}

		isClosing = true;

		await Task.WhenAll(
			sheetBorder.TranslateToAsync(SheetHiddenTranslationX, 0, SheetAnimationDuration, Easing.CubicIn),
			sheetBorder.FadeToAsync(0, SheetAnimationDuration, Easing.CubicIn));

		// The pop waits until both exit animations have finished.
		await Resolver.Resolve<IRoutingService>().Execute(
			AppLinkBuilder.Build(NavigationRoute.Pop),
			NavigationRequestSource.InApp);
	}
}
