// Stands in for Mono.Android's Android.Net.ConnectivityManager, Network and NetworkRequest: network callbacks hear
// OnAvailable for the network the device is on when they register and for each network it changes to
// (HostDevice.ChangeNetwork).
namespace Android.Net;

public class ConnectivityManager : Java.Lang.Object
{
    public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback)
    {
        lock (HostDevice.Sync) HostDevice.NetworkCallbacks.Add((request, networkCallback));
        if (HostDevice.CurrentNetwork is { } network && request.IsMetBy(network)) networkCallback.OnAvailable(network);
    }

    public void UnregisterNetworkCallback(NetworkCallback networkCallback)
    {
        lock (HostDevice.Sync)
            if (HostDevice.NetworkCallbacks.RemoveAll(c => c.Callback == networkCallback) == 0)
                throw new ArgumentException("NetworkCallback was not registered");
    }

    public class NetworkCallback : Java.Lang.Object
    {
        public virtual void OnAvailable(Network network)
        {
        }
    }
}

// A network the device joined: Wi-Fi with its name and security, or mobile data (no name). Both carry internet.
public class Network : Java.Lang.Object
{
    internal Network(string? wifiSsid, string wifiSecurity)
    {
        WifiSsid = wifiSsid;
        WifiSecurity = wifiSecurity;
    }

    internal string? WifiSsid { get; }

    internal string WifiSecurity { get; }

    internal bool Has(NetCapability capability) => capability == NetCapability.Internet;
}

public class NetworkRequest : Java.Lang.Object
{
    private readonly List<NetCapability> _capabilities;

    private NetworkRequest(List<NetCapability> capabilities) => _capabilities = capabilities;

    internal bool IsMetBy(Network network) => _capabilities.All(network.Has);

    public class Builder : Java.Lang.Object
    {
        private readonly List<NetCapability> _capabilities = [];

        public Builder AddCapability(NetCapability capability)
        {
            _capabilities.Add(capability);
            return this;
        }

        public NetworkRequest? Build() => new([.. _capabilities]);
    }
}

public enum NetCapability
{
    Internet = 12,
}
