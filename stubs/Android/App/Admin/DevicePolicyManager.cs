// Stands in for Mono.Android's Android.App.Admin.DevicePolicyManager: the device's active admins (activated through
// the ACTION_ADD_DEVICE_ADMIN screen, see Context.StartActivity).
using Android.Content;

namespace Android.App.Admin;

public class DevicePolicyManager : Java.Lang.Object
{
    public const string ActionAddDeviceAdmin = "android.app.action.ADD_DEVICE_ADMIN";
    public const string ExtraDeviceAdmin = "android.app.extra.DEVICE_ADMIN";
    public const string ExtraAddExplanation = "android.app.extra.ADD_EXPLANATION";

    public bool IsAdminActive(ComponentName admin)
    {
        lock (HostDevice.Sync) return HostDevice.ActiveAdmins.Contains(admin.ClassName);
    }

    // The admin's receiver hears DEVICE_ADMIN_DISABLED.
    public void RemoveActiveAdmin(ComponentName admin) => HostDevice.RemoveAdmin(admin.ClassName);
}
