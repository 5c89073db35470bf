// Stands in for Mono.Android's Android.Content.BroadcastReceiver and its BroadcastReceiverAttribute: a receiver of
// broadcast intents (registered through Context.RegisterReceiver, or named in the manifest).
namespace Android.Content;

public abstract class BroadcastReceiver : Java.Lang.Object
{
    public abstract void OnReceive(Context? context, Intent? intent);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BroadcastReceiverAttribute : Attribute
{
    public bool Enabled { get; set; }

    public bool Exported { get; set; }

    public string? Permission { get; set; }
}
