// Stands in for the native tun2socks library an Android proxy VPN bundles: it forwards what reaches the VPN interface
// (the TUN descriptor) to a SOCKS5 or HTTP proxy. This stand-in checks the descriptor is the device's VPN interface,
// opens the proxy session (SOCKS5 greeting and username/password sub-negotiation, or a plain TCP session for HTTP)
// and holds it until Stop, writing what it does to the log file.
using System.Net.Sockets;
using System.Text;

namespace Tun2Socks;

public static class Engine
{
    private static readonly object _sync = new();
    private static TcpClient? _session;
    private static string? _logFile;

    // proxyUrl: socks5://[user:password@]host:port or http://host:port. Returns once the proxy session is open;
    // throws when the descriptor or the proxy fails (the caller logs why).
    public static void Start(int tunFd, string proxyUrl, string logFile)
    {
        Stop();
        _logFile = logFile;
        if (Android.HostDevice.Vpn?.Fd != tunFd) throw new InvalidOperationException($"fd {tunFd} is not a TUN device");
        var proxy = new Uri(proxyUrl);
        Log($"tun fd={tunFd}, proxy {proxy.Scheme}://{proxy.Host}:{proxy.Port}");
        var session = new TcpClient();
        try
        {
            session.Connect(proxy.Host, proxy.Port);
            if (proxy.Scheme == "socks5") Socks5Greet(session.GetStream(), proxy.UserInfo);
            else if (proxy.Scheme != "http") throw new NotSupportedException($"unsupported proxy scheme {proxy.Scheme}");
        }
        catch
        {
            session.Dispose();
            throw;
        }
        lock (_sync) _session = session;
        Log("proxy session open, forwarding");
    }

    public static void Stop()
    {
        TcpClient? session;
        lock (_sync) (session, _session) = (_session, null);
        if (session is null) return;
        session.Dispose();
        Log("stopped");
    }

    private static void Socks5Greet(NetworkStream stream, string userInfo)
    {
        var hasCredentials = userInfo.Length > 0;
        stream.Write(hasCredentials ? [5, 2, 0, 2] : [5, 1, 0]);
        var choice = Read(stream, 2);
        if (choice[0] != 5) throw new IOException("not a SOCKS5 proxy");
        if (choice[1] == 0) return;
        if (choice[1] != 2 || !hasCredentials) throw new IOException("proxy accepted none of the offered auth methods");

        var parts = userInfo.Split(':', 2);
        var user = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(parts[0]));
        var password = Encoding.UTF8.GetBytes(parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "");
        stream.Write([1, (byte)user.Length, .. user, (byte)password.Length, .. password]);
        if (Read(stream, 2)[1] != 0) throw new IOException("proxy rejected the username/password");
    }

    private static byte[] Read(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }

    private static void Log(string line)
    {
        if (_logFile is { } file) System.IO.File.AppendAllText(file, $"{DateTimeOffset.Now:O} {line}{Environment.NewLine}");
    }
}
