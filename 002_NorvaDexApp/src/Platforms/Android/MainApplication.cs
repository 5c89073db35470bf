using Android.App;
using Android.Runtime;

namespace NorvaDex.App;

/// <summary>
/// The app's Android application: Android creates it when the app's process starts, and MAUI builds the app from
/// MauiProgram before the launcher activity (MainActivity) opens its window.
/// </summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
