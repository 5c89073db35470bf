// Stands in for Mono.Android's Android.App.KeyguardManager: whether the device has a screen lock (HostDevice.ScreenLockSet).
namespace Android.App;

public class KeyguardManager : Java.Lang.Object
{
    public bool IsDeviceSecure => HostDevice.ScreenLockSet;
}
