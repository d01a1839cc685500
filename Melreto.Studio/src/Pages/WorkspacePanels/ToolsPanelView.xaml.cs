/*
 * Hosts the tool-group area of the Tools panel. While the panel is visible, it listens for
 * SelectedProvider changes on ToolsViewModel and puts that provider's view, built once and cached
 * by provider id, into toolProviderHost. Taps on app and provider cards set the view model's
 * selection, which in turn drives the swap.
 */
using System.ComponentModel;
using Melreto.Studio.Models;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Navigation;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.WorkspacePanels;

/// <summary>
/// The Tools panel: the connected apps, the tool groups the selected app's catalog offers, and the
/// selected group's own view.
/// </summary>
internal sealed partial class ToolsPanelView : PanelViewBase
{
    /// <summary>
    /// Uses ordinal comparison, so provider ids that differ only in case get separate cached views.
    /// </summary>
    private readonly Dictionary<string, View> providerViews = new(StringComparer.Ordinal);

    public ToolsPanelView()
        : this(bindViewModel: true, workspaceViewModel: null)
    {
    }

    internal ToolsPanelView(WorkspaceViewModel workspaceViewModel)
        : this(bindViewModel: false, workspaceViewModel)
    {
    }

    private ToolsPanelView(bool bindViewModel, WorkspaceViewModel? workspaceViewModel)
    {
        InitializeComponent();

        // The public constructor binds through the parameterless BindViewModel overload. The
        // internal one requires a supplied workspace view model and throws ArgumentNullException
        // for null.
        if (bindViewModel)
            this.BindViewModel();
        else
            this.BindViewModel(workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel)));
    }

    public override void Appearing()
    {
        base.Appearing();
        // Removing the handler before adding it keeps a single subscription when Appearing runs
        // again without a Disappearing in between.
        ViewModel.Tools.PropertyChanged -= ToolsOnPropertyChanged;
        ViewModel.Tools.PropertyChanged += ToolsOnPropertyChanged;
        // Applied at once because SelectedProvider may have changed while the panel was hidden and
        // unsubscribed.
        ApplySelectedProvider();
    }

    public override void Disappearing()
    {
        ViewModel.Tools.PropertyChanged -= ToolsOnPropertyChanged;
        base.Disappearing();
    }

    private void ToolsOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ToolsViewModel.SelectedProvider))
        {
            ApplySelectedProvider();
        }
    }

    /// <summary>
    /// Each group's view is built once and kept, so switching groups keeps what a view shows.
    /// </summary>
    private void ApplySelectedProvider()
    {
        var provider = ViewModel.Tools.SelectedProvider;
        if (provider is null)
        {
            // When nothing is selected the host is emptied, but the cached views stay in
            // providerViews.
            toolProviderHost.Content = null;
            return;
        }

        if (!providerViews.TryGetValue(provider.ProviderId, out var view))
        {
            view = provider.Provider.CreateView(ViewModel.Tools);
            providerViews[provider.ProviderId] = view;
        }

        toolProviderHost.Content = view;
    }

    private void ConnectedAppCardOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: ToolConnectedAppViewModel app })
        {
            ViewModel.Tools.SelectedApp = app;
        }
    }

    private void ToolProviderCardOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: ToolProviderItemViewModel provider })
        {
            ViewModel.Tools.SelectedProvider = provider;
        }
    }

    /// <summary>
    /// Declared async void, as event handlers must be; an exception from the refresh is not caught
    /// here.
    /// </summary>
    private async void RefreshToolsButtonOnClicked(object? sender, EventArgs e)
    {
        await ViewModel.Tools.RefreshSelectedAppToolsAsync();
    }

    private async void ToolDefinitionsButtonOnClicked(object? sender, EventArgs e)
    {
        await NavigateAsync(NavigationRoute.ToolsExplorerDialog);
    }
}
