// Stands in for Mono.Android's Android.App.ActivityAttribute: the manifest entry of an activity; the launcher
// activity (MainLauncher) is the one the device starts when the user opens the app (HostDevice.LaunchApp).
namespace Android.App;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ActivityAttribute : Attribute
{
    public bool MainLauncher { get; set; }
}
