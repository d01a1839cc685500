/*
 * Carries which live visual tree detail section was requested, set once in the constructor and
 * read-only afterward.
 */
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.Services;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Melreto.Studio.Controls;

internal sealed class VisualTreeInspectorDetailSectionRequestedEventArgs : EventArgs
{
    public VisualTreeInspectorDetailSectionRequestedEventArgs(LiveVisualTreeDetailSection section)
    {
        Section = section;
    }

    public LiveVisualTreeDetailSection Section { get; }
}
