/*
 * Lists the log scroll modes. None comes first, so it is the default value.
 */
namespace Melreto.Studio.Logs;

internal enum LogScrollMode
{
    None,
    TrackLatest
}
