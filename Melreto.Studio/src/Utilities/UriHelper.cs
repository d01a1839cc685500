namespace Melreto.Studio.Utilities;

public static class UriHelper
{
    /// <summary>
    /// Decodes the query of an absolute URI ("?a=1&amp;b=x%20y") into case-insensitive pairs; '+'
    /// stands for a space and a key without '=' gets an empty value. A repeated key keeps its last
    /// value.
    /// </summary>
    public static Dictionary<string, string> DecodeQueryParameters(Uri uri)
    {
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string query = uri.IsAbsoluteUri ? uri.Query : string.Empty;
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            string key = Decode(separator < 0 ? pair : pair[..separator]);
            if (key.Length > 0)
            {
                parameters[key] = separator < 0 ? string.Empty : Decode(pair[(separator + 1)..]);
            }
        }

        return parameters;
    }

    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
}
