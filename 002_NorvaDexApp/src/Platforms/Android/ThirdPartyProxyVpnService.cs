using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;

namespace NorvaDex.App.Platforms.Android;

/// <summary>
/// The third-party proxy tunnel: a VPN interface that takes all traffic (NorvaDex's own left out, so tun2socks'
/// connection to the proxy doesn't loop back into it), whose packets tun2socks forwards to the user's SOCKS5 or
/// HTTP-CONNECT proxy. TunnelManager starts it with the proxy in the extras and waits on PendingConnectResult; the
/// disconnect action stops it.
/// </summary>
[Service(Permission = "android.permission.BIND_VPN_SERVICE")]
public class ThirdPartyProxyVpnService : VpnService
{
    public const string ActionDisconnect = "com.norvadex.app.THIRD_PARTY_PROXY_DISCONNECT";

    // Set by TunnelManager before it starts the service: true once the tunnel is up, false when it failed.
    public static TaskCompletionSource<bool>? PendingConnectResult { get; set; }

    private ParcelFileDescriptor? _tun;

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        if (intent?.Action == ActionDisconnect)
        {
            // OnDestroy takes the tunnel down.
            StopSelf();
            return StartCommandResult.NotSticky;
        }

        var result = PendingConnectResult;
        var host = intent?.GetStringExtra("host") ?? "";
        var port = intent?.GetIntExtra("port", 0) ?? 0;
        var username = intent?.GetStringExtra("username");
        var password = intent?.GetStringExtra("password");
        var protocol = intent?.GetStringExtra("protocol") ?? "Socks5";

        // Off the calling thread: tun2socks only returns once the proxy has answered.
        Task.Run(() => result?.TrySetResult(BringUp(host, port, username, password, protocol)));
        return StartCommandResult.NotSticky;
    }

    public override void OnDestroy()
    {
        TearDown();
        base.OnDestroy();
    }

    private bool BringUp(string host, int port, string? username, string? password, string protocol)
    {
        var logFile = Path.Combine(CacheDir!.AbsolutePath, "tun2socks.log");
        try
        {
            TearDown();
            _tun = new Builder(this)
                .SetSession("NorvaDex third-party proxy")
                .SetMtu(1500)
                .AddAddress("10.0.85.2", 32)
                .AddRoute("0.0.0.0", 0)
                .AddDnsServer("1.1.1.1")
                .AddDisallowedApplication(PackageName!)
                .Establish()
                ?? throw new InvalidOperationException("The VPN interface couldn't be created (VPN permission revoked?).");
            Tun2Socks.Engine.Start(_tun.Fd, ProxyUrl(host, port, username, password, protocol), logFile);
            return true;
        }
        catch (Exception ex)
        {
            File.AppendAllText(logFile, $"{DateTimeOffset.Now:O} connect failed: {ex.Message}{Environment.NewLine}");
            StopSelf();
            return false;
        }
    }

    private static string ProxyUrl(string host, int port, string? username, string? password, string protocol)
    {
        var scheme = string.Equals(protocol, "Socks5", StringComparison.OrdinalIgnoreCase) ? "socks5" : "http";
        var credentials = string.IsNullOrEmpty(username)
            ? ""
            : $"{System.Uri.EscapeDataString(username)}:{System.Uri.EscapeDataString(password ?? "")}@";
        return $"{scheme}://{credentials}{host}:{port}";
    }

    private void TearDown()
    {
        Tun2Socks.Engine.Stop();
        _tun?.Close();
        _tun = null;
    }
}
