/*
 * Decides whether a shared session summary matches a free-text search by checking a fixed set of
 * its text fields and then its tags.
 */
namespace Melreto.Studio.Services;

internal static class SharedSessionSearchFilter
{
    public static bool Matches(SharedSessionSummary session, string normalizedSearch)
    {
        // A blank term matches everything, so clearing the search matches every session.
        if (string.IsNullOrWhiteSpace(normalizedSearch))
        {
            return true;
        }

        // The term is used as given, not trimmed, and is matched as a case-insensitive ordinal
        // substring. Any stops at the first hit, so the later fields and tags are not read.
        return EnumerateSearchFields(session)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Any(value => value!.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<string?> EnumerateSearchFields(SharedSessionSummary session)
    {
        yield return session.Title;
        yield return session.Description;
        yield return session.AppId;
        yield return session.AppName;
        yield return session.SessionId;
        yield return session.OperatingSystem;
        yield return session.DeviceModel;
        yield return session.SdkVersion;
        foreach (var tag in session.Tags)
        {
            yield return tag;
        }
    }
}
