/*
 * Compares the app's current version with a release manifest's latest and minimum versions to
 * decide whether an update is offered or forced. Evaluate trims its inputs and requires a latest
 * version, and CompareVersions parses each side with NuGet semantic versioning after
 * NormalizeVersion removes a leading "v".
 */
using System;
using NuGet.Versioning;

namespace Melreto.Studio.Services;

internal readonly record struct StudioReleaseUpdateEvaluation(string LatestVersion, string MinimumVersion, bool IsUpdateAvailable, bool IsUpdateRequired);

internal static class StudioReleaseUpdatePolicy
{
    public static StudioReleaseUpdateEvaluation Evaluate(string currentVersion, string? latestVersion, string? minimumVersion)
    {
        var normalizedLatestVersion = latestVersion?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedLatestVersion))
        {
            throw new InvalidOperationException("Release manifest did not include a version.");
        }

        var normalizedCurrentVersion = currentVersion?.Trim() ?? string.Empty;
        var normalizedMinimumVersion = minimumVersion?.Trim() ?? string.Empty;
        // An empty minimum or current version never forces an update; for example, current 1.2.0
        // against minimum 1.3.0 is required.
        var isUpdateRequired = !string.IsNullOrWhiteSpace(normalizedMinimumVersion)
            && !string.IsNullOrWhiteSpace(normalizedCurrentVersion)
            && CompareVersions(normalizedCurrentVersion, normalizedMinimumVersion) < 0;
        // An empty current version also leaves the available flag false instead of being compared.
        var isUpdateAvailable = !string.IsNullOrWhiteSpace(normalizedCurrentVersion)
            && CompareVersions(normalizedLatestVersion, normalizedCurrentVersion) > 0;

        return new StudioReleaseUpdateEvaluation(normalizedLatestVersion, normalizedMinimumVersion, isUpdateAvailable, isUpdateRequired);
    }

    private static int CompareVersions(string left, string right)
    {
        // Parse throws on a malformed string, so a bad version fails the whole evaluation.
        var leftVersion = NuGetVersion.Parse(NormalizeVersion(left));
        var rightVersion = NuGetVersion.Parse(NormalizeVersion(right));
        // VersionRelease ignores build metadata, so 1.0.0+a equals 1.0.0+b, while prerelease
        // 1.0.0-beta sorts below 1.0.0.
        return VersionComparer.VersionRelease.Compare(leftVersion, rightVersion);
    }

    private static string NormalizeVersion(string version)
    {
        var normalized = version.Trim();
        // Only a "v" followed by a digit is stripped, so "v2.1" becomes "2.1" while "version" is
        // left unchanged.
        if (normalized.Length > 1 && (normalized[0] == 'v' || normalized[0] == 'V') && char.IsDigit(normalized[1]))
        {
            normalized = normalized[1..];
        }

        return normalized;
    }
}
