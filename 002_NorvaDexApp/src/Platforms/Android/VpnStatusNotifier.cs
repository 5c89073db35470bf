using Android.App;
using Android.Content;

namespace NorvaDex.App.Platforms.Android;

/// <summary>
/// The ongoing "connected" notification, so the user can always see the tunnel is up; tapping it opens the app.
/// </summary>
public static class VpnStatusNotifier
{
    private const string ChannelId = "vpn_status";
    private const int NotificationId = 1001;

    public static void ShowConnected(string serverName)
    {
        var context = global::Android.App.Application.Context;
        var manager = (NotificationManager)context.GetSystemService(Context.NotificationService)!;
        manager.CreateNotificationChannel(new NotificationChannel(ChannelId, "VPN status", NotificationImportance.Low));
        var openApp = PendingIntent.GetActivity(context, 0, new Intent(context, typeof(MainActivity)), PendingIntentFlags.Immutable);
        manager.Notify(NotificationId, new Notification.Builder(context, ChannelId)
            .SetContentTitle("NorvaDex connected")
            .SetContentText($"Connected to {serverName}")
            .SetOngoing(true)
            .SetContentIntent(openApp)
            .Build());
    }
}
