/*
 * Positional record that holds five string values of an app definition, compared by value.
 */
namespace Melreto.Studio.ViewModels
{
    internal sealed record AppDefinitionEditorSnapshot(
        string AppId,
        string AppName,
        string IconGlyph,
        string CodebasePath,
        string IconImagePath);
}
