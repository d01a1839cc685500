/*
 * Holds string ids for remote tools. Each id is a dotted group and name, and the groups are
 * artifacts, files, data, ui, react and maui. The class is internal and its members are const, so
 * they stay within this assembly and can be used as case labels.
 */
namespace Melreto.Studio.Features.Tools;

internal static class RemoteToolIds
{
    public const string ArtifactsQuery = "artifacts.query";
    public const string ArtifactsRequest = "artifacts.request";
    public const string FilesListDirectory = "files.list_directory";
    public const string FilesDownloadFile = "files.download_file";
    public const string FilesPushFile = "files.push_file";
    public const string DataListDatabases = "data.list_databases";
    public const string DataDescribeSchema = "data.describe_schema";
    public const string DataQuery = "data.query";
    public const string UiGetScreenshot = "ui.get_screenshot";
    /// <summary>
    /// This id differs from MauiGetVisualTree only by its group prefix, so the two are separate,
    /// unequal ids.
    /// </summary>
    public const string UiGetVisualTree = "ui.get_visual_tree";
    public const string UiClearOverlays = "ui.clear_overlays";
    public const string ReactGetComponentTree = "react.get_component_tree";
    public const string ReactGetShadowTree = "react.get_shadow_tree";
    /// <summary>
    /// The maui group has eight ids, covering the tree, elements, bindable property get and set,
    /// binding context, navigation state and invoking actions or commands.
    /// </summary>
    public const string MauiGetVisualTree = "maui.get_visual_tree";
    public const string MauiGetElement = "maui.get_element";
    public const string MauiGetBindableProperty = "maui.get_bindable_property";
    public const string MauiSetBindableProperty = "maui.set_bindable_property";
    public const string MauiGetBindingContext = "maui.get_binding_context";
    public const string MauiGetNavigationState = "maui.get_navigation_state";
    public const string MauiInvokeElementAction = "maui.invoke_element_action";
    public const string MauiInvokeBindingContextCommand = "maui.invoke_binding_context_command";
}
