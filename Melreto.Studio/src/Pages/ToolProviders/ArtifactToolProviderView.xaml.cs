/*
 * Wires the artifacts tool group to an ArtifactToolViewModel. Query fills the list, a tap sets the
 * selected artifact, and request captures that selection into the session. Each async action's
 * OperationResult goes to ToolProviderAlerts, which raises an alert only on failure, titled after
 * the action.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.ToolProviders;

/// <summary>
/// The artifacts tool group: what the app can hand over, and capturing one into the session.
/// </summary>
internal sealed partial class ArtifactToolProviderView : ContentView
{
    public ArtifactToolProviderView(ArtifactToolViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private ArtifactToolViewModel ViewModel => (ArtifactToolViewModel)BindingContext;

    private async void QueryButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.QueryArtifactsAsync(), "Unable to Query Artifacts");
    }

    private void ArtifactOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: AppArtifactDefinitionViewModel artifact })
        {
            // A tap only sets the selection. Capturing waits for the request button.
            ViewModel.SelectedArtifact = artifact;
        }
    }

    private async void RequestButtonOnClicked(object? sender, EventArgs e)
    {
        // The view model chooses what to capture from its current selection. This handler passes
        // nothing.
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.RequestSelectedArtifactAsync(), "Unable to Capture Artifact");
    }
}
