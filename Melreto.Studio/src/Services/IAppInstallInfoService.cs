/*
 * Captures install details as a snapshot and formats a snapshot as clipboard text.
 */
namespace Melreto.Studio.Services;

internal interface IAppInstallInfoService
{
    AppInstallInfoSnapshot GetSnapshot();
    string BuildClipboardText(AppInstallInfoSnapshot snapshot);
}
