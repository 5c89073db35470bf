// Stand-ins for the TCP hosts the app reaches besides the API: the obfuscation relay endpoint (TLS),
// the third-party SOCKS5 proxies, and the preflight target those proxies are asked to reach.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorvaDex.Stubs.ApiServer;

public static class Relays
{
    public static IPAddress Address { get; set; } = IPAddress.Loopback;

    public static TcpListener Listen(int port)
    {
        var listener = new TcpListener(Address, port);
        listener.Start();
        return listener;
    }

    public static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static void AcceptLoop(TcpListener listener, Func<TcpClient, Task> handle, CancellationToken stop)
    {
        stop.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await handle(client); }
                        catch (Exception) { /* a dropped client ends only its own connection */ }
                    }
                });
            }
        });
    }

    public static X509Certificate2 SelfSignedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Re-imported from PFX so SslStream on every platform gets a usable private key.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// The obfuscation endpoint: a TLS stream carrying 2-byte big-endian length-prefixed UDP
    /// datagrams (the framing of the app's ObfsTunnelRelay). There is no real WireGuard server
    /// behind this stand-in, so each datagram is echoed back as it came.
    /// </summary>
    public static async Task ServeObfsAsync(TcpClient client, X509Certificate2 certificate, Store store)
    {
        await using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(certificate);
        var header = new byte[2];
        while (true)
        {
            if (!await ReadFullyAsync(tls, header)) return;
            var datagram = new byte[(header[0] << 8) | header[1]];
            if (!await ReadFullyAsync(tls, datagram)) return;
            await CreditAsync(store, datagram.Length);
            await tls.WriteAsync(header);
            await tls.WriteAsync(datagram);
            await tls.FlushAsync();
        }
    }

    /// <summary>
    /// A SOCKS5 proxy that signs in with the user name and one-time token the token call handed
    /// out. It only reaches this machine: a target that is not a loopback address is refused as
    /// "not allowed by ruleset".
    /// </summary>
    public static async Task ServeSocks5Async(TcpClient client, Store store)
    {
        var stream = client.GetStream();
        var head = new byte[2];
        if (!await ReadFullyAsync(stream, head) || head[0] != 5) return;
        var methods = new byte[head[1]];
        if (!await ReadFullyAsync(stream, methods)) return;
        if (!methods.Contains((byte)2))
        {
            await stream.WriteAsync(new byte[] { 5, 0xFF });
            return;
        }
        await stream.WriteAsync(new byte[] { 5, 2 });

        string user = await ReadSocksStringAsync(stream, skipVersion: true);
        string token = await ReadSocksStringAsync(stream, skipVersion: false);
        bool ok;
        await store.Gate.WaitAsync();
        try
        {
            ok = store.ProxyTokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow && t.UserId.ToString("N") == user;
        }
        finally { store.Gate.Release(); }
        await stream.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) });
        if (!ok) return;

        var request = new byte[4];
        if (!await ReadFullyAsync(stream, request)) return;
        IPAddress[] targets;
        switch (request[3])
        {
            case 1:
                var v4 = new byte[4];
                await ReadFullyAsync(stream, v4);
                targets = [new IPAddress(v4)];
                break;
            case 4:
                var v6 = new byte[16];
                await ReadFullyAsync(stream, v6);
                targets = [new IPAddress(v6)];
                break;
            default:
                string host = await ReadSocksStringAsync(stream, skipVersion: false);
                try { targets = await Dns.GetHostAddressesAsync(host); }
                catch (SocketException) { targets = []; }
                break;
        }
        var portBytes = new byte[2];
        await ReadFullyAsync(stream, portBytes);
        int port = (portBytes[0] << 8) | portBytes[1];

        if (request[1] != 1)
        {
            await ReplyAsync(stream, 7);
            return;
        }
        var target = targets.FirstOrDefault(IPAddress.IsLoopback);
        if (target is null)
        {
            await ReplyAsync(stream, targets.Length == 0 ? (byte)4 : (byte)2);
            return;
        }
        using var upstream = new TcpClient(target.AddressFamily);
        try { await upstream.ConnectAsync(target, port); }
        catch (SocketException)
        {
            await ReplyAsync(stream, 5);
            return;
        }
        await ReplyAsync(stream, 0);
        var upstreamStream = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream));
    }

    private static Task ReplyAsync(NetworkStream stream, byte code) =>
        stream.WriteAsync(new byte[] { 5, code, 0, 1, 127, 0, 0, 1, 0, 0 }).AsTask();

    private static async Task<string> ReadSocksStringAsync(Stream stream, bool skipVersion)
    {
        var prefix = new byte[skipVersion ? 2 : 1];
        await ReadFullyAsync(stream, prefix);
        var bytes = new byte[prefix[^1]];
        await ReadFullyAsync(stream, bytes);
        return Encoding.ASCII.GetString(bytes);
    }

    private static async Task<bool> ReadFullyAsync(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    // Relay traffic counts both ways for the newest open session (see Store.NewestOpenSession).
    private static async Task CreditAsync(Store store, int bytes)
    {
        await store.Gate.WaitAsync();
        try
        {
            if (store.NewestOpenSession() is { } session)
            {
                session.BytesUploaded += bytes;
                session.BytesDownloaded += bytes;
            }
        }
        finally { store.Gate.Release(); }
    }
}
