/*
 * Lists the log time display modes. Utc comes first, so it is the default value.
 */
namespace Melreto.Studio.Logs;

internal enum LogTimeFormat
{
    Utc,
    Local,
    Elapsed
}
