namespace Melreto.Studio.Logging;

public static class LogRetentionPolicy
{
    public static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(14);

    /// <summary>
    /// Deletes the "*.log" files in the folder (and its subfolders) that were last written before
    /// the retention period; files it cannot delete are left in place.
    /// </summary>
    public static void DeleteExpiredLogs(string applicationLogsPath)
    {
        if (string.IsNullOrWhiteSpace(applicationLogsPath) || !Directory.Exists(applicationLogsPath))
        {
            return;
        }

        DateTime cutoffUtc = DateTime.UtcNow - RetentionPeriod;
        foreach (string file in Directory.EnumerateFiles(applicationLogsPath, "*.log", SearchOption.AllDirectories))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoffUtc)
                {
                    File.Delete(file);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
