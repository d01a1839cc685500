/*
 * Holds the source tags and the kind and format string pairs that label compact visual tree
 * snapshots for MAUI, React component, React shadow and generic UI trees.
 */
using System.Text.Json;

namespace Melreto.Studio.ViewModels;

internal static class VisualTreeSnapshotConstants
{
    public const string SourceTools = "studio.tools.visualTree";
    public const string SourceLiveView = "studio.dashboard.liveVisualTree";
    public const string MauiKind = "maui";
    public const string MauiFormat = "melreto.maui.visual-tree.compact.v1";
    public const string ReactComponentKind = "react-component";
    public const string ReactComponentFormat = "melreto.react.component-tree.compact.v1";
    public const string ReactShadowKind = "react-shadow";
    public const string ReactShadowFormat = "melreto.react.shadow-tree.compact.v1";
    /// <summary>
    /// ReactKind and ReactFormat alias the component-tree pair, so plain React snapshots use
    /// exactly those strings.
    /// </summary>
    public const string ReactKind = ReactComponentKind;
    public const string ReactFormat = ReactComponentFormat;
    public const string UiKind = "ui";
    public const string UiFormat = "melreto.ui.visual-tree.compact.v1";
}
