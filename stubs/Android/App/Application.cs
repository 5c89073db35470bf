// Stands in for Mono.Android's Android.App.Application: the app's process-wide context, and the base of the
// manifest's application class, which the device creates and starts (OnCreate) before any activity.
namespace Android.App;

public class Application : Content.Context
{
    public Application()
    {
    }

    protected Application(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }

    public static Content.Context Context { get; } = new Application();

    public virtual void OnCreate()
    {
    }
}
