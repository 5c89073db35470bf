// Stands in for Mono.Android's Android.Net.VpnService and its Builder: the device's VPN interface. Consent is granted
// on this device (Prepare answers null); Establish makes the interface the Builder describes the device's VPN
// (HostDevice.Vpn) until its descriptor is closed.
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Net;

public class VpnService : App.Service
{
    public VpnService()
    {
    }

    protected VpnService(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }

    public static Intent? Prepare(Context context) => null;

    public class Builder : Java.Lang.Object
    {
        private readonly VpnService? _service;
        private readonly List<string> _addresses = [];
        private readonly List<string> _routes = [];
        private readonly List<string> _dnsServers = [];
        private readonly List<string> _disallowed = [];
        private string? _session;
        private int _mtu = 1500;

        public Builder(VpnService service) => _service = service;

        protected Builder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Builder SetSession(string session) { _session = session; return this; }

        public Builder SetMtu(int mtu) { _mtu = mtu; return this; }

        public Builder AddAddress(string address, int prefixLength) { _addresses.Add($"{Check(address)}/{prefixLength}"); return this; }

        public Builder AddRoute(string address, int prefixLength) { _routes.Add($"{Check(address)}/{prefixLength}"); return this; }

        public Builder AddDnsServer(string address) { _dnsServers.Add(Check(address)); return this; }

        public Builder AddDisallowedApplication(string packageName)
        {
            if (HostDevice.Data.Apps.All(a => a.PackageName != packageName))
                throw new Content.PM.PackageManager.NameNotFoundException(packageName);
            _disallowed.Add(packageName);
            return this;
        }

        // A new interface replaces the one the device had; a builder with no service behind it gets none.
        public ParcelFileDescriptor? Establish()
        {
            if (_service is null) return null;
            if (_addresses.Count == 0) throw new ArgumentException("At least one address must be specified");
            var fd = HostDevice.NextFd();
            HostDevice.Vpn = new VpnInterface(fd, _service.PackageName!, _session, _mtu, [.. _addresses], [.. _routes], [.. _dnsServers], [.. _disallowed]);
            return new ParcelFileDescriptor(fd);
        }

        private static string Check(string address)
            => System.Net.IPAddress.TryParse(address, out _) ? address : throw new ArgumentException($"Bad address {address}");
    }
}
