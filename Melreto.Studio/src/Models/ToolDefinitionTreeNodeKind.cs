/*
 * Lists the node kinds of the tool definition tree. Category comes first, so it is the default
 * value.
 */
namespace Melreto.Studio.Models;

internal enum ToolDefinitionTreeNodeKind
{
    Category,
    Scope,
    Tool,
    ArgumentsSchema,
    ResultSchema,
    SchemaProperty,
    SchemaBranch
}
