// Stands in for Apple's UserNotifications: a request is shown by printing it on standard output,
// after the delegate chose how to present it while the app is in front.
using Foundation;

namespace UserNotifications;

[Flags]
public enum UNAuthorizationOptions : ulong
{
    None = 0,
    Badge = 1,
    Sound = 2,
    Alert = 4,
}

[Flags]
public enum UNNotificationPresentationOptions : ulong
{
    None = 0,
    Badge = 1,
    Sound = 2,
    Alert = 4,
    List = 8,
    Banner = 16,
}

public sealed class UNNotificationSound : NSObject
{
    public static UNNotificationSound Default { get; } = new();
}

public class UNNotificationContent : NSObject
{
    public string Title { get; protected set; } = string.Empty;

    public string Body { get; protected set; } = string.Empty;

    public UNNotificationSound? Sound { get; protected set; }
}

public sealed class UNMutableNotificationContent : UNNotificationContent
{
    public new string Title { get => base.Title; set => base.Title = value; }

    public new string Body { get => base.Body; set => base.Body = value; }

    public new UNNotificationSound? Sound { get => base.Sound; set => base.Sound = value; }
}

public class UNNotificationTrigger : NSObject
{
}

public sealed class UNNotificationRequest : NSObject
{
    private UNNotificationRequest(string identifier, UNNotificationContent content)
    {
        Identifier = identifier;
        Content = content;
    }

    public string Identifier { get; }

    public UNNotificationContent Content { get; }

    /// <summary>A null trigger delivers at once.</summary>
    public static UNNotificationRequest FromIdentifier(string identifier, UNNotificationContent content, UNNotificationTrigger? trigger)
        => new(identifier, content);
}

public sealed class UNNotification(UNNotificationRequest request) : NSObject
{
    public UNNotificationRequest Request { get; } = request;
}

public class UNUserNotificationCenterDelegate : NSObject
{
    public virtual void WillPresentNotification(
        UNUserNotificationCenter center,
        UNNotification notification,
        Action<UNNotificationPresentationOptions> completionHandler)
    {
        completionHandler(UNNotificationPresentationOptions.None);
    }
}

public sealed class UNUserNotificationCenter : NSObject
{
    public static UNUserNotificationCenter Current { get; } = new();

    public UNUserNotificationCenterDelegate? Delegate { get; set; }

    /// <summary>This machine has no notification permission to ask for: alerts and sounds are allowed.</summary>
    public void RequestAuthorization(UNAuthorizationOptions options, Action<bool, NSError?> completionHandler)
        => completionHandler(true, null);

    /// <summary>Requests are delivered at once, so none is ever pending.</summary>
    public void RemovePendingNotificationRequests(string[] identifiers)
    {
    }

    /// <summary>
    /// Apple's center delivers a request when its trigger fires. This stub ignores the trigger and
    /// delivers at once. It asks the delegate synchronously and prints only when Banner, List or
    /// Alert is chosen, so Sound and Badge choices have no effect. It always hands the completion
    /// handler a null error.
    /// </summary>
    public void AddNotificationRequest(UNNotificationRequest request, Action<NSError?>? completionHandler)
    {
        var options = UNNotificationPresentationOptions.None;
        var notification = new UNNotification(request);
        (Delegate ?? new UNUserNotificationCenterDelegate()).WillPresentNotification(this, notification, chosen => options = chosen);
        if ((options & (UNNotificationPresentationOptions.Banner | UNNotificationPresentationOptions.List | UNNotificationPresentationOptions.Alert)) != 0)
        {
            Console.WriteLine($"[notification {request.Identifier}] {request.Content.Title}: {request.Content.Body}");
        }

        completionHandler?.Invoke(null);
    }
}
