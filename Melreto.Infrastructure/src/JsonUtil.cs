using System.Text.Json;

namespace Melreto.Infrastructure;

public static class JsonUtil
{
    /// <summary>
    /// camelCase names, case-insensitive reading, no indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
