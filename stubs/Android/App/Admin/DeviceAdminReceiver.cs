// Stands in for Mono.Android's Android.App.Admin.DeviceAdminReceiver: turns the device-admin broadcasts into callbacks.
using Android.Content;

namespace Android.App.Admin;

public class DeviceAdminReceiver : BroadcastReceiver
{
    public virtual void OnDisabled(Context context, Intent intent)
    {
    }

    public virtual string? OnDisableRequested(Context context, Intent intent) => null;

    public virtual void OnPasswordFailed(Context context, Intent intent)
    {
    }

    public override void OnReceive(Context? context, Intent? intent)
    {
        switch (intent?.Action)
        {
            case "android.app.action.DEVICE_ADMIN_DISABLED": OnDisabled(context!, intent); break;
            // This stub drops the returned text; Android returns it in the broadcast's result
            // extras.
            case "android.app.action.DEVICE_ADMIN_DISABLE_REQUESTED": OnDisableRequested(context!, intent); break;
            case "android.app.action.ACTION_PASSWORD_FAILED": OnPasswordFailed(context!, intent); break;
        }
    }
}
