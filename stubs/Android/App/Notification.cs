// Stands in for Mono.Android's Android.App notifications (Notification and its Builder, NotificationChannel,
// NotificationManager): what an app posts is kept on the device (HostDevice.Notifications, and in order in
// HostDevice.NotificationLog) for a host to read and tap (ContentIntent.Send()).
using Android.Content;

namespace Android.App;

public class Notification : Java.Lang.Object
{
    public string? Title { get; private init; }

    public string? Text { get; private init; }

    public bool Ongoing { get; private init; }

    public PendingIntent? ContentIntent { get; private init; }

    public string ChannelId { get; private init; } = "";

    public class Builder : Java.Lang.Object
    {
        private readonly string _channelId;
        private string? _title;
        private string? _text;
        private bool _ongoing;
        private PendingIntent? _contentIntent;

        public Builder(Context context, string channelId) => _channelId = channelId;

        public Builder SetContentTitle(string? title) { _title = title; return this; }

        public Builder SetContentText(string? text) { _text = text; return this; }

        public Builder SetOngoing(bool ongoing) { _ongoing = ongoing; return this; }

        public Builder SetContentIntent(PendingIntent? intent) { _contentIntent = intent; return this; }

        public Notification Build() => new() { Title = _title, Text = _text, Ongoing = _ongoing, ContentIntent = _contentIntent, ChannelId = _channelId };
    }
}

// Only the id matters here: a notification is posted on a channel that was created (see Notify).
public class NotificationChannel : Java.Lang.Object
{
    public NotificationChannel(string id, string name, NotificationImportance importance) => Id = id;

    public string Id { get; }
}

public enum NotificationImportance
{
    Low = 2,
    High = 4,
}

public class NotificationManager : Java.Lang.Object
{
    public void CreateNotificationChannel(NotificationChannel channel)
    {
        lock (HostDevice.Sync) HostDevice.NotificationChannels.Add(channel.Id);
    }

    // As on Android 8+, a notification on a channel that was never created is dropped.
    public void Notify(int id, Notification notification)
    {
        lock (HostDevice.Sync)
            if (HostDevice.NotificationChannels.Contains(notification.ChannelId))
                HostDevice.Post(id, notification);
    }
}
