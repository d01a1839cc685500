/*
 * Five editor field kinds; Text is the default zero value.
 */
using System.Text.Json;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

internal enum VisualTreeValueEditorFieldKind
{
    Text,
    Number,
    Boolean,
    Color,
    Options
}
