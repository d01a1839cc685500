/*
 * Lists the structured text kinds. Auto comes first, so it is the default value.
 */
namespace Melreto.Studio.Features.StructuredText;

internal enum StructuredTextKind
{
    Auto,
    Text,
    Json,
    Markdown,
    Csv,
    Xml,
}
