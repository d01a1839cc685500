/*
 * Event data naming the session annotation a dashboard request refers to; Annotation is set once
 * at construction and read-only.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class DashboardSessionAnnotationRequestedEventArgs : EventArgs
{
    public DashboardSessionAnnotationRequestedEventArgs(SessionAnnotationViewModel annotation)
    {
        Annotation = annotation;
    }

    public SessionAnnotationViewModel Annotation { get; }
}
