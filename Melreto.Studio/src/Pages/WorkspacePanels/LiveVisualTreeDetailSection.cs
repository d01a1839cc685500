/*
 * Lists the detail sections of the live visual tree. Annotation is the default value.
 */
namespace Melreto.Studio.Pages.WorkspacePanels;

internal enum LiveVisualTreeDetailSection
{
    Annotation,
    Properties
}
