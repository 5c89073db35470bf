/*
 * Registers an Android network callback for networks with internet capability and turns each
 * availability notification into the NetworkChanged event. Start and Stop share the callback
 * field, which also shows whether watching is active. A second Start does nothing, and after Stop,
 * Start can register again.
 */
using Android.App;
using Android.Net;

namespace NorvaDex.App.Services;

// Watches the device's default network for changes and raises NetworkChanged whenever a
// network with internet capability becomes available.
public class NetworkMonitorService
{
    public event Action? NetworkChanged;

    private ConnectivityManager.NetworkCallback? _callback;
    private ConnectivityManager? _connectivityManager;

    public void Start()
    {
        if (_callback != null) return; // already watching
        _connectivityManager = (ConnectivityManager?)Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);
        if (_connectivityManager == null) return;
        // The lambda reads NetworkChanged on each notification, so handlers added after Start
        // still fire.
        _callback = new Callback(() => NetworkChanged?.Invoke());
        var request = new NetworkRequest.Builder().AddCapability(NetCapability.Internet).Build();
        if (request != null)
            _connectivityManager.RegisterNetworkCallback(request, _callback);
    }

    public void Stop()
    {
        if (_callback == null) return;
        try { _connectivityManager?.UnregisterNetworkCallback(_callback); }
        catch { /* already unregistered */ }
        _callback = null;
    }

    private class Callback : ConnectivityManager.NetworkCallback
    {
        private readonly Action _onChanged;
        public Callback(Action onChanged) => _onChanged = onChanged;

        /// <summary>
        /// Only OnAvailable is overridden, so losing a network raises nothing.
        /// </summary>
        public override void OnAvailable(Network network) => _onChanged();
    }
}
