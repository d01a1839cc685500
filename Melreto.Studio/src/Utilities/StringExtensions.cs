/*
 * Character-level string cleaning. RemoveWhitespace drops every character that char.IsWhiteSpace
 * accepts, so " a b\t" becomes "ab". RemoveDiacritics decomposes the text, drops combining marks
 * and recomposes it.
 */
using System.Globalization;
using System.Text;

namespace Melreto.Studio.Utilities;

public static class StringExtensions
{
    public static string RemoveWhitespace(this string value)
        => new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());

    /// <summary>
    /// "Éclair" becomes "Eclair": combining marks are dropped after canonical decomposition.
    /// </summary>
    public static string RemoveDiacritics(this string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (char character in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        // Recomposing to FormC puts the remaining characters back into their composed forms.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
