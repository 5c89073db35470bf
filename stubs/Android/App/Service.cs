// Stands in for Mono.Android's Android.App.Service: a component the device creates on the first StartService and
// hands every start intent to, until it stops itself or is stopped.
using Android.Content;

namespace Android.App;

public class Service : Context
{
    private int _lastStartId;

    public Service()
    {
    }

    protected Service(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }

    internal int? ForegroundId { get; private set; }

    public virtual void OnCreate()
    {
    }

    public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

    public virtual void OnDestroy()
    {
    }

    // A foreground service shows its notification for as long as it runs.
    public void StartForeground(int id, Notification notification)
    {
        ForegroundId = id;
        ((NotificationManager)GetSystemService(NotificationService)!).Notify(id, notification);
    }

    public void StopSelf() => HostDevice.StopService(GetType());

    internal int NextStartId() => Interlocked.Increment(ref _lastStartId);
}

public enum StartCommandResult
{
    NotSticky = 2,
    Sticky = 1,
}

[Flags]
public enum StartCommandFlags
{
    Redelivery = 1,
    Retry = 2,
}
