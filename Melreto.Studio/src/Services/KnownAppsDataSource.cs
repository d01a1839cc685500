/*
 * Adapts an IKnownAppStore for the Studio. Reads come from the store's snapshot, and writes build
 * a complete KnownAppDefinition and save it through the store. Store change notifications are
 * re-raised as this object's Changed event. EnsureKnown only fills gaps in a record that already
 * exists. Save replaces the user-editable fields but keeps the source and last-seen details.
 * Picked icon images pass through CopyIconImage into the app-icons folder.
 */
using Melreto.Infrastructure;

namespace Melreto.Studio.Services;

/// <summary>
/// The Studio's view of the host's known-app store. Icon images picked by the user are copied into
/// app-icons under the application data folder, so the app keeps its icon when the original moves.
/// </summary>
internal sealed class KnownAppsDataSource : IKnownAppsDataSource
{
    /// <summary>
    /// Glyph stored by both EnsureKnown and Save when the caller gives a blank icon glyph.
    /// </summary>
    private const string DefaultIconGlyph = "\uE1E0";

    private readonly IKnownAppStore store;
    /// <summary>
    /// Derived once from the application data path. CopyIconImage writes copies here and treats
    /// files already inside it as copied.
    /// </summary>
    private readonly string iconFolderPath;

    public KnownAppsDataSource(IKnownAppStore store, IApplicationPaths applicationPaths)
    {
        this.store = store;
        iconFolderPath = Path.Combine(applicationPaths.ApplicationDataPath, "app-icons");
        // Relays the store's notifications with this instance as sender and empty event args.
        store.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    public IReadOnlyList<KnownAppDefinition> GetSnapshot() => store.GetSnapshot();

    public bool TryGet(string appId, out KnownAppDefinition app)
    {
        // Scans the current snapshot for an ordinal, case-sensitive AppId match. When nothing
        // matches, app is left null despite its non-nullable type, so callers must check the
        // return value.
        app = store.GetSnapshot().FirstOrDefault(item => string.Equals(item.AppId, appId, StringComparison.Ordinal))!;
        return app is not null;
    }

    /// <summary>
    /// A known app keeps its own values: the arguments only fill details it lacks, and the last-seen
    /// time only moves forward.
    /// </summary>
    public void EnsureKnown(
        string appId,
        string name,
        DateTimeOffset? lastSeenUtc = null,
        string iconGlyph = null,
        string codebasePath = null,
        string sourceKind = null,
        string sourceTeamId = null,
        string sourceTeamName = null)
    {
        // A missing time counts as now, so calls without one normally move a known app's last-seen
        // time forward and cause a save.
        var seenUtc = lastSeenUtc ?? DateTimeOffset.UtcNow;
        if (!TryGet(appId, out var existing))
        {
            store.Save(new KnownAppDefinition
            {
                AppId = appId,
                Name = string.IsNullOrWhiteSpace(name) ? appId : name.Trim(),
                IconGlyph = string.IsNullOrWhiteSpace(iconGlyph) ? DefaultIconGlyph : iconGlyph,
                CodebasePath = codebasePath,
                SourceKind = sourceKind,
                SourceTeamId = sourceTeamId,
                SourceTeamName = sourceTeamName,
                LastSeenUtc = seenUtc,
            });
            return;
        }

        // Source fields are filled only where the stored value is null, so a stored empty string
        // is kept. Name and icon are never touched here. Example: a stored LastSeenUtc of 10:00
        // with seenUtc 09:00 stays 10:00.
        var updated = existing with
        {
            CodebasePath = existing.CodebasePath ?? codebasePath,
            SourceKind = existing.SourceKind ?? sourceKind,
            SourceTeamId = existing.SourceTeamId ?? sourceTeamId,
            SourceTeamName = existing.SourceTeamName ?? sourceTeamName,
            LastSeenUtc = seenUtc > existing.LastSeenUtc ? seenUtc : existing.LastSeenUtc,
        };
        // Record value equality skips the store write when no gap was filled and the time did not
        // advance.
        if (updated != existing)
        {
            store.Save(updated);
        }
    }

    public void Save(
        string appId,
        string appName,
        string iconGlyph,
        string codebasePath,
        string iconImageSourcePath = null)
    {
        // The lookup only carries over the source fields and last-seen time, and its return value
        // is ignored. A new app therefore gets the default DateTimeOffset as its last-seen time.
        TryGet(appId, out var existing);
        // Name, glyph, codebase path and icon image path all come from the arguments. A call with
        // a null or blank icon source therefore stores a null image path and drops any earlier
        // one.
        store.Save(new KnownAppDefinition
        {
            AppId = appId,
            Name = string.IsNullOrWhiteSpace(appName) ? appId : appName.Trim(),
            IconGlyph = string.IsNullOrWhiteSpace(iconGlyph) ? DefaultIconGlyph : iconGlyph,
            IconImagePath = CopyIconImage(appId, iconImageSourcePath),
            CodebasePath = codebasePath,
            SourceKind = existing?.SourceKind,
            SourceTeamId = existing?.SourceTeamId,
            SourceTeamName = existing?.SourceTeamName,
            LastSeenUtc = existing?.LastSeenUtc ?? default,
        });
    }

    public bool Remove(string appId) => store.Remove(appId);

    private string? CopyIconImage(string appId, string? sourcePath)
    {
        // Returns the source path unchanged when its directory already is the icon folder, so a
        // stored icon is not copied onto itself.
        if (string.IsNullOrWhiteSpace(sourcePath)
            || string.Equals(Path.GetDirectoryName(Path.GetFullPath(sourcePath)), iconFolderPath, StringComparison.Ordinal))
        {
            return string.IsNullOrWhiteSpace(sourcePath) ? null : sourcePath;
        }

        Directory.CreateDirectory(iconFolderPath);
        // The target name is the sanitized app id plus the source extension, so picking "logo.png"
        // gives "<sanitized id>.png". Overwrite replaces an earlier copy that has the same
        // extension.
        var targetPath = Path.Combine(iconFolderPath, FileNameUtil.Sanitize(appId) + Path.GetExtension(sourcePath));
        File.Copy(sourcePath, targetPath, overwrite: true);
        return targetPath;
    }
}
