using Android;
using NorvaDex.App.Services;

// The stand-in device is one per process, so these tests take turns on it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Platform.Tests;

public class NetworkMonitorTests
{
    [Fact]
    public void NetworkChanged_IsRaisedForEachNewNetwork_UntilStopped()
    {
        var monitor = new NetworkMonitorService();
        var changes = 0;
        monitor.NetworkChanged += () => changes++;

        monitor.Start();
        monitor.Start();
        var afterStart = changes;
        HostDevice.ChangeNetwork("Cafe Wi-Fi");
        Assert.Equal(afterStart + 1, changes);

        monitor.Stop();
        HostDevice.ChangeNetwork(null);
        Assert.Equal(afterStart + 1, changes);
    }
}
