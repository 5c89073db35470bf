// Framing between this relay and the obfuscation host (the server side uses the same):
// one TLS connection per relay; every WireGuard UDP datagram travels inside the TLS stream as
// a 2-byte big-endian length followed by exactly that many datagram bytes, in both directions.
// Nothing else is sent: no handshake beyond TLS itself, no keepalives. A zero-length frame is a
// zero-length datagram. Closing the TLS stream ends the relay.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NorvaDex.App.Services;

/// <summary>
/// Obfuscated mode: WireGuard is pointed at 127.0.0.1:<see cref="LocalPort"/>, and its UDP is
/// carried over TLS to the obfuscation host, so on the wire it looks like ordinary HTTPS. The host
/// is trusted only by the SHA-256 fingerprint of its certificate that the API handed out with the
/// session, not by any certificate authority.
/// </summary>
public sealed class ObfsTunnelRelay : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private TcpClient? _tcp;
    private SslStream? _tls;
    private UdpClient? _udp;
    // Where the local WireGuard client sends from; replies go back there. Null until its first
    // datagram arrives.
    private IPEndPoint? _wireGuardEndpoint;
    private Task _pumps = Task.CompletedTask;

    public int LocalPort { get; private set; }

    /// <summary>
    /// Connects to the obfuscation host, checks its certificate against
    /// <paramref name="fingerprintSha256"/> (hex, colons optional), and starts listening for
    /// WireGuard on 127.0.0.1. A different certificate fails the TLS handshake, so this throws and
    /// nothing is relayed.
    /// </summary>
    public async Task StartAsync(string host, int port, string fingerprintSha256, CancellationToken ct = default)
    {
        var expected = fingerprintSha256.Replace(":", "").Trim();
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(host, port, ct);
        _tls = new SslStream(_tcp.GetStream());
        await _tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            // Pinning replaces chain and name validation: the relay host's certificate is usually
            // self-signed, and only the fingerprint from the API decides.
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate is not null
                && string.Equals(Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())), expected, StringComparison.OrdinalIgnoreCase),
        }, ct);

        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        LocalPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _pumps = Task.WhenAll(PumpUdpToTlsAsync(_stop.Token), PumpTlsToUdpAsync(_stop.Token));
    }

    private async Task PumpUdpToTlsAsync(CancellationToken ct)
    {
        var header = new byte[2];
        try
        {
            while (true)
            {
                var datagram = await _udp!.ReceiveAsync(ct);
                _wireGuardEndpoint = datagram.RemoteEndPoint;
                BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)datagram.Buffer.Length);
                await _tls!.WriteAsync(header, ct);
                await _tls.WriteAsync(datagram.Buffer, ct);
                await _tls.FlushAsync(ct);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Stopped by DisposeAsync.
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // The host closed the connection; the tunnel stops passing traffic and the app's
            // diagnostics report it.
        }
    }

    private async Task PumpTlsToUdpAsync(CancellationToken ct)
    {
        var header = new byte[2];
        try
        {
            while (true)
            {
                await _tls!.ReadExactlyAsync(header, ct);
                var datagram = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
                await _tls.ReadExactlyAsync(datagram, ct);
                // A reply before WireGuard has sent anything has nowhere to go.
                if (_wireGuardEndpoint is { } target)
                    await _udp!.SendAsync(datagram, target, ct);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _udp?.Dispose();
        _tls?.Dispose();
        _tcp?.Dispose();
        await _pumps;
        _stop.Dispose();
    }
}
