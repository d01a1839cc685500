/*
 * Lists the formats in which a single log entry can be copied.
 */
namespace Melreto.Studio.Logs;

internal enum LogEntryClipboardFormat
{
    Text,
    Json,
}
