/*
 * Two release channels; Public is the default zero value.
 */
namespace Melreto.Studio.Services;

internal enum StudioReleaseChannel
{
    Public,
    Preview,
}
