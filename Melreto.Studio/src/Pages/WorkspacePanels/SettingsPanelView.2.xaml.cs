/*
 * Builds the settings panel in code. Once the XAML content is loaded, the constructor appends a
 * stack of six sections to the root layout. Every control binds through compiled lambdas to a
 * WorkspaceViewModel, which it inherits as its binding context. Almost all bindings go to that
 * view model's Settings object; one goes to its Mcp object. The adb and Xcode Browse buttons
 * resolve a picker service, write the chosen path into Settings and then run the matching
 * validation. The updates section hides itself through a visibility flag.
 */
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages.WorkspacePanels;

internal sealed partial class SettingsPanelView : PanelViewBase
{
    public SettingsPanelView()
    {
        // InitializeComponent must run first so that Content exists. If the XAML root is not a
        // Layout, the sections are never added and the panel shows only its XAML content.
        InitializeComponent();

        if (Content is Layout layout)
        {
            layout.Add(CreateSettingsSections());
        }
    }

    /// <summary>
    /// Sections are stacked in a fixed order, 16 units apart. Each factory is static and builds a
    /// fresh subtree, so its bindings resolve against whatever BindingContext the panel passes down
    /// to its children.
    /// </summary>
    private static View CreateSettingsSections()
    {
        var sections = new VerticalStackLayout { Spacing = 16 };
        sections.Add(CreateLogCaptureSection());
        sections.Add(CreateNativeToolsSection());
        sections.Add(CreateSessionCleanupSection());
        sections.Add(CreateMemorySpikeSection());
        sections.Add(CreateMcpSection());
        sections.Add(CreateUpdaterSection());
        return sections;
    }

    private static View CreateLogCaptureSection()
    {
        var levelPicker = new Picker { Title = "Log capture level" };
        // The options list is bound before the selected level, so the picker already has items to
        // match when the selection binding is applied. SelectedItem binds two-way by default, so
        // picking a level writes it back to Settings.
        levelPicker.SetBinding(Picker.ItemsSourceProperty, static (WorkspaceViewModel vm) => vm.Settings.LogCaptureLevelOptions);
        levelPicker.SetBinding(Picker.SelectedItemProperty, static (WorkspaceViewModel vm) => vm.Settings.SelectedLogCaptureLevel);

        var nativeLogSwitch = new Switch();
        // IsToggled binds two-way by default, so flipping the switch updates the native log flag
        // in Settings directly.
        nativeLogSwitch.SetBinding(Switch.IsToggledProperty, static (WorkspaceViewModel vm) => vm.Settings.IsNativeLogCaptureEnabled);

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "Logging" },
                levelPicker,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { new Label { Text = "Capture native logs" }, nativeLogSwitch }
                }
            }
        };
    }

    private static View CreateNativeToolsSection()
    {
        var adbPathEntry = new Entry { Placeholder = "adb path" };
        // Entry.Text binds two-way, so a path typed by hand reaches Settings without a Browse. It
        // is not validated until Check is pressed.
        adbPathEntry.SetBinding(Entry.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.AdbPath);

        var adbBrowseButton = new Button { Text = "Browse" };
        // All four native tool buttons share the CanCheckNativeTools flag, so browsing and
        // checking for both tools turn on and off together.
        adbBrowseButton.SetBinding(VisualElement.IsEnabledProperty, static (WorkspaceViewModel vm) => vm.Settings.CanCheckNativeTools);
        // The handler reaches the view model through the sender at click time instead of capturing
        // it when the view is built. If the picker returns null, nothing is assigned and no
        // validation runs. The path is stored before ValidateAdbAsync so that the validation sees
        // the new value.
        adbBrowseButton.Clicked += async (sender, _) =>
        {
            // The picker service is resolved from the container on each click rather than held in
            // a field, which keeps this factory static.
            if (await Resolver.Resolve<IStudioPickerService>().PickFileAsync("Choose adb") is { } path)
            {
                SettingsOf(sender).AdbPath = path;
                await SettingsOf(sender).ValidateAdbAsync();
            }
        };

        var adbCheckButton = new Button { Text = "Check" };
        adbCheckButton.SetBinding(VisualElement.IsEnabledProperty, static (WorkspaceViewModel vm) => vm.Settings.CanCheckNativeTools);
        adbCheckButton.Clicked += async (sender, _) => await SettingsOf(sender).ValidateAdbAsync();

        var adbStatusLabel = new Label();
        // The status text is read-only here. It shows whatever ValidateAdbAsync leaves in
        // AdbStatusText.
        adbStatusLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.AdbStatusText);

        var xcodePathEntry = new Entry { Placeholder = "Xcode path" };
        xcodePathEntry.SetBinding(Entry.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.XcodePath);

        var xcodeBrowseButton = new Button { Text = "Browse" };
        xcodeBrowseButton.SetBinding(VisualElement.IsEnabledProperty, static (WorkspaceViewModel vm) => vm.Settings.CanCheckNativeTools);
        xcodeBrowseButton.Clicked += async (sender, _) =>
        {
            // Xcode takes a folder, not a file. After a folder is picked, the same
            // store-then-validate order as for adb applies.
            if (await Resolver.Resolve<IStudioPickerService>().PickFolderAsync("Choose the Xcode developer folder") is { } path)
            {
                SettingsOf(sender).XcodePath = path;
                await SettingsOf(sender).ValidateXcodeAsync();
            }
        };

        var xcodeCheckButton = new Button { Text = "Check" };
        xcodeCheckButton.SetBinding(VisualElement.IsEnabledProperty, static (WorkspaceViewModel vm) => vm.Settings.CanCheckNativeTools);
        xcodeCheckButton.Clicked += async (sender, _) => await SettingsOf(sender).ValidateXcodeAsync();

        var xcodeStatusLabel = new Label();
        xcodeStatusLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.XcodeStatusText);

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "Native tools" },
                adbPathEntry,
                new HorizontalStackLayout { Spacing = 8, Children = { adbBrowseButton, adbCheckButton } },
                adbStatusLabel,
                xcodePathEntry,
                new HorizontalStackLayout { Spacing = 8, Children = { xcodeBrowseButton, xcodeCheckButton } },
                xcodeStatusLabel
            }
        };
    }

    /// <summary>
    /// Casts the sender, then its BindingContext. A BindingContext that is not a WorkspaceViewModel
    /// throws InvalidCastException. A null sender or a null context throws NullReferenceException
    /// when Settings is read.
    /// </summary>
    private static SettingsViewModel SettingsOf(object? sender)
        => ((WorkspaceViewModel)((BindableObject)sender!).BindingContext).Settings;

    private static View CreateSessionCleanupSection()
    {
        var cleanupStatusLabel = new Label();
        // Both cleanup labels are display-only, with no input controls in this section.
        cleanupStatusLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.SessionCleanupStatusText);

        var cleanupPolicyLabel = new Label();
        cleanupPolicyLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.SessionCleanupPolicyText);

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "Session cleanup" },
                cleanupStatusLabel,
                cleanupPolicyLabel
            }
        };
    }

    private static View CreateMemorySpikeSection()
    {
        var percentSlider = new Slider { Minimum = 0, Maximum = 100 };
        // The slider is limited to 0–100 and writes back two-way. Values outside that range coming
        // from Settings are clamped by the slider.
        percentSlider.SetBinding(Slider.ValueProperty, static (WorkspaceViewModel vm) => vm.Settings.MemorySpikeMinimumIncreasePercent);

        var percentLabel = new Label();
        // The "{0:0}" format rounds to a whole number. For example, 12.6 shows as "13%" while the
        // underlying value keeps its fraction.
        percentLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.MemorySpikeMinimumIncreasePercent, stringFormat: "{0:0}%");

        var megabytesSlider = new Slider { Minimum = 0, Maximum = 1024 };
        // Ranges from 0 to 1024 MB. The label below formats the value the same way, so 256.4 shows
        // as "256 MB".
        megabytesSlider.SetBinding(Slider.ValueProperty, static (WorkspaceViewModel vm) => vm.Settings.MemorySpikeMinimumIncreaseMegabytes);

        var megabytesLabel = new Label();
        megabytesLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.MemorySpikeMinimumIncreaseMegabytes, stringFormat: "{0:0} MB");

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "Memory spikes" },
                percentSlider,
                percentLabel,
                megabytesSlider,
                megabytesLabel
            }
        };
    }

    private static View CreateMcpSection()
    {
        var mcpLogSwitch = new Switch();
        mcpLogSwitch.SetBinding(Switch.IsToggledProperty, static (WorkspaceViewModel vm) => vm.Settings.IsMcpLogCaptureEnabled);

        var auditSummaryLabel = new Label();
        // This is the one binding that reads from the Mcp view model instead of Settings. It only
        // displays the audit summary.
        auditSummaryLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Mcp.AuditLogSummary);

        var auditDirectoryLabel = new Label();
        auditDirectoryLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.McpTrafficAuditDirectoryPath);

        var fullTrafficSwitch = new Switch();
        // Full traffic capture is a separate flag from the MCP log switch above. Each switch
        // writes only its own property.
        fullTrafficSwitch.SetBinding(Switch.IsToggledProperty, static (WorkspaceViewModel vm) => vm.Settings.IsFullMcpTrafficCaptureEnabled);

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "MCP" },
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { new Label { Text = "Capture MCP logs" }, mcpLogSwitch }
                },
                auditSummaryLabel,
                auditDirectoryLabel,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { new Label { Text = "Capture full MCP traffic" }, fullTrafficSwitch }
                }
            }
        };
    }

    private static View CreateUpdaterSection()
    {
        var versionLabel = new Label();
        versionLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.StudioVersionDisplay);

        var updaterStatusLabel = new Label();
        updaterStatusLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.UpdaterStatusMessage);

        var lastCheckLabel = new Label();
        lastCheckLabel.SetBinding(Label.TextProperty, static (WorkspaceViewModel vm) => vm.Settings.LastUpdateCheckDisplay);

        var updaterSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "Updates" },
                versionLabel,
                updaterStatusLabel,
                lastCheckLabel
            }
        };
        // Binding IsVisible on the whole stack hides the header together with the version, status
        // and last-check labels whenever IsUpdaterVisible is false.
        updaterSection.SetBinding(VisualElement.IsVisibleProperty, static (WorkspaceViewModel vm) => vm.Settings.IsUpdaterVisible);

        return updaterSection;
    }
}
