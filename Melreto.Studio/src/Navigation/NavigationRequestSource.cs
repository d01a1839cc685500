/*
 * Lists where a navigation request came from. InApp comes first and is the default.
 */
namespace Melreto.Studio.Navigation;

public enum NavigationRequestSource
{
    InApp,
    AppLink,
    PushNotification,
    External
}
