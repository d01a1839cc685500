namespace Melreto.Infrastructure;

public static class FileNameUtil
{
    /// <summary>
    /// Replaces every character that is not allowed in a file name on any supported system with
    /// '_'; a blank name becomes "_".
    /// </summary>
    public static string Sanitize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "_";
        }

        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        return new string(name.Trim().Select(character => invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray());
    }
}
