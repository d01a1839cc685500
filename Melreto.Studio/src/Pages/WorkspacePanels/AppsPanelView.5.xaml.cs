/*
 * Builds the apps panel view from its XAML and supplies bindings to config item properties, with
 * paths taken from nameof so renaming a view model property breaks the build instead of the
 * binding.
 */
using Melreto.Infrastructure;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;
using DispatcherPriority = Microsoft.Maui.Dispatching.DispatcherPriority;
using Color = Microsoft.Maui.Graphics.Color;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class AppsPanelView : PanelViewBase
{
    public AppsPanelView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Every call returns a new Binding with no source set, so it resolves against the target
    /// element's own binding context.
    /// </summary>
    private static class ConfigItemBindings
    {
        public static Binding AppName() => new(nameof(ConfigItemViewModel.AppName));

        public static Binding ConfigId() => new(nameof(ConfigItemViewModel.ConfigId));

        public static Binding Status() => new(nameof(ConfigItemViewModel.Status));

        public static Binding ExpiresAtUtc() => new(nameof(ConfigItemViewModel.ExpiresAtUtc));

        public static Binding CanExportJsonFile() => new(nameof(ConfigItemViewModel.CanExportJsonFile));
    }
}
