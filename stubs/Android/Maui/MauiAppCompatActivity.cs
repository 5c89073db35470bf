// Stands in for MAUI's Android Microsoft.Maui.MauiAppCompatActivity: when the device creates the activity, it opens
// the app's window (IApplication.CreateWindow) and brings it to the front. Android's views are not here: the window
// gets no platform handler from this stand-in (the host's part gives it one).
using Android.OS;

namespace Microsoft.Maui;

public class MauiAppCompatActivity : global::Android.App.Activity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        var platform = IPlatformApplication.Current!;
        var window = platform.Application.CreateWindow(new ActivationState(new MauiContext(platform.Services)));
        window.Created();
        window.Activated();
        window.Resumed();
    }
}
