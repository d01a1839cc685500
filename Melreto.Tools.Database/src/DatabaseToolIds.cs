namespace Melreto.Tools.Database;

/// <summary>
/// Canonical tool identifiers exposed by the Database domain.
/// </summary>
public static class DatabaseToolIds
{
    /// <summary>
    /// Consts are compiled into callers, so renaming requires rebuilding every consumer.
    /// </summary>
    public const string ListDatabases = "data.list_databases";
    public const string DescribeSchema = "data.describe_schema";
    public const string Query = "data.query";
}
