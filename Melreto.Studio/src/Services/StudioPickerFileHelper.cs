/*
 * Builds a default file name and a cleaned extension list for a file picker;
 * BuildSuggestedFileName keeps an extension the caller already gave, and otherwise appends the
 * first entry that NormalizeExtensions produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melreto.Studio.Services;

internal static class StudioPickerFileHelper
{
    public static string BuildSuggestedFileName(string suggestedFileName, IReadOnlyList<string> fileExtensions)
    {
        // A blank name falls back to the default, and Path.GetFileName drops any directory part,
        // so " /tmp/report " becomes "report" before an extension is considered.
        var fileName = string.IsNullOrWhiteSpace(suggestedFileName) ? "melreto-export" : Path.GetFileName(suggestedFileName.Trim());
        if (!string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
        {
            return fileName;
        }

        var primaryExtension = GetPrimaryExtension(fileExtensions);
        if (!string.IsNullOrWhiteSpace(primaryExtension))
        {
            return fileName + primaryExtension;
        }

        return fileName;
    }

    public static string[] NormalizeExtensions(IReadOnlyList<string> fileExtensions)
    {
        if (fileExtensions is null || fileExtensions.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Blank entries are dropped and a dot is prefixed where missing; duplicates compare
        // case-insensitively and the first spelling wins, so ["csv", " .CSV", ""] yields [".csv"],
        // which also fixes which extension is primary.
        return fileExtensions.Where(static extension => !string.IsNullOrWhiteSpace(extension))
            .Select(static extension => extension.Trim())
            .Select(static extension => extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string GetPrimaryExtension(IReadOnlyList<string> fileExtensions)
    {
        return NormalizeExtensions(fileExtensions).FirstOrDefault() ?? string.Empty;
    }
}
