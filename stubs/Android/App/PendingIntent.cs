// Stands in for Mono.Android's Android.App.PendingIntent: an intent the device starts later on the app's behalf
// (when a notification is tapped).
using Android.Content;

namespace Android.App;

public class PendingIntent : Java.Lang.Object
{
    private readonly Context _context;

    private PendingIntent(Context context, Intent intent)
    {
        _context = context;
        Intent = intent;
    }

    public Intent Intent { get; }

    public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        => new(context, new Intent(intent).AddFlags(ActivityFlags.NewTask));

    public void Send() => _context.StartActivity(Intent);
}

[Flags]
public enum PendingIntentFlags
{
    UpdateCurrent = 0x08000000,
    Immutable = 0x04000000,
}
