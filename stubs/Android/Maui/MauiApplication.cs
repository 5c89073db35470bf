// Stands in for MAUI's Android Microsoft.Maui.MauiApplication: at launch the device starts it (OnCreate), and it
// builds the app's MauiApp and becomes IPlatformApplication.Current, through which pages and receivers reach the
// app's services.
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
{
    protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    public override void OnCreate()
    {
        Services = CreateMauiApp().Services;
        IPlatformApplication.Current = this;
        Application = Services.GetRequiredService<IApplication>();
        base.OnCreate();
    }
}
