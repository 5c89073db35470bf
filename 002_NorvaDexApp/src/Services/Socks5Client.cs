/*
 * Checks whether a SOCKS5 proxy can open a CONNECT tunnel to a given host and port, then drops the
 * connection without sending any data through it. PreflightAsync skips configs whose protocol
 * isn't Socks5, sets a 12-second budget on top of the caller's token, and runs RunHandshakeAsync.
 * The handshake sends the greeting, then the optional username/password subnegotiation, then
 * CONNECT, all in that order on one TCP stream. Each reply is read in full with ReadExactlyAsync.
 * Failures come out as Socks5Exception with a reason that tells the proxy, its credentials and the
 * target apart.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaDex.App.Services;

/// <summary>
/// Minimal SOCKS5 client that checks a CONNECT handshake through a proxy.
/// </summary>
public static class Socks5Client
{
    private const byte SocksVersion = 0x05;
    private const byte AuthMethodUsernamePassword = 0x02;
    private const byte AuthSubnegotiationVersion = 0x01;
    private const byte CommandConnect = 0x01;
    private const byte AddressTypeIPv4 = 0x01;
    private const byte AddressTypeDomainName = 0x03;
    private const byte ReplySucceeded = 0x00;

    /// <summary>
    /// Returns normally when the handshake succeeds or the protocol isn't Socks5. Otherwise it
    /// throws Socks5Exception, or OperationCanceledException when the caller cancels.
    /// </summary>
    public static async Task PreflightAsync(
        Socks5ProxyConfig proxy,
        string targetHost,
        int targetPort,
        CancellationToken ct = default)
    {
        if (!string.Equals(proxy.Protocol, "Socks5", StringComparison.OrdinalIgnoreCase))
            return;
        // The linked source cancels on either the caller's token or the 12-second budget,
        // whichever comes first.
        using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budgetCts.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            await RunHandshakeAsync(proxy, targetHost, targetPort, budgetCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter matches only when the budget ran out and the caller's token is still
            // live. A cancellation by the caller passes through unchanged.
            throw new Socks5Exception(Socks5FailureReason.ProxyUnreachable,
                $"{proxy.Host}:{proxy.Port} didn't respond in time.");
        }
    }

    private static async Task RunHandshakeAsync(Socks5ProxyConfig proxy, string targetHost, int targetPort, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        try
        {
            // The catch leaves OperationCanceledException alone, so a timeout here still reaches
            // PreflightAsync's budget handling.
            await tcp.ConnectAsync(proxy.Host, proxy.Port, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new Socks5Exception(Socks5FailureReason.ProxyUnreachable,
                $"Couldn't reach {proxy.Host}:{proxy.Port}.", ex);
        }

        var stream = tcp.GetStream();

        bool hasCreds = !string.IsNullOrEmpty(proxy.Username) || !string.IsNullOrEmpty(proxy.Password);
        // The greeting is version, method count, then the methods. No-auth (0x00) is always
        // offered, and username/password is added only when either credential is non-empty.
        var greeting = hasCreds
            ? new byte[] { SocksVersion, 2, 0x00, AuthMethodUsernamePassword }
            : new byte[] { SocksVersion, 1, 0x00 };
        await stream.WriteAsync(greeting, ct);

        var greetingReply = await ReadExactlyAsync(stream, 2, ct);
        if (greetingReply[0] != SocksVersion)
            throw new Socks5Exception(Socks5FailureReason.ProxyUnreachable,
                "Proxy didn't respond like a SOCKS5 server.");

        // The second reply byte is the method the proxy picked. Anything other than
        // username/password or no-auth is refused below.
        if (greetingReply[1] == AuthMethodUsernamePassword)
        {
            if (!hasCreds)
                throw new Socks5Exception(Socks5FailureReason.AuthenticationFailed,
                    "This proxy requires a username/password, but none is saved for it.");
            var user = Encoding.ASCII.GetBytes(proxy.Username ?? "");
            var pass = Encoding.ASCII.GetBytes(proxy.Password ?? "");
            // The layout is subnegotiation version, user length, user, password length, password.
            // For user "ab" and password "xyz" that is 3+2+3 = 8 bytes.
            var authRequest = new byte[3 + user.Length + pass.Length];
            int i = 0;
            authRequest[i++] = AuthSubnegotiationVersion;
            authRequest[i++] = (byte)user.Length;
            user.CopyTo(authRequest, i); i += user.Length;
            authRequest[i++] = (byte)pass.Length;
            pass.CopyTo(authRequest, i);
            await stream.WriteAsync(authRequest, ct);
            var authReply = await ReadExactlyAsync(stream, 2, ct);
            // Only the status byte is checked. Zero means the credentials were accepted.
            if (authReply[1] != 0x00)
                throw new Socks5Exception(Socks5FailureReason.AuthenticationFailed,
                    "The proxy rejected this username/password.");
        }
        else if (greetingReply[1] != 0x00)
        {
            throw new Socks5Exception(Socks5FailureReason.ProxyUnreachable,
                "Proxy didn't accept any authentication method this app offers.");
        }

        // Resolves locally to IPv4 first. When no IPv4 address comes back, the hostname itself is
        // sent for the proxy to resolve.
        var resolved = await TryResolveIPv4Async(targetHost, ct);
        byte[] connectRequest;
        if (resolved != null)
        {
            var addrBytes = resolved.GetAddressBytes();
            // 10 bytes: 4 header bytes, 4 address bytes and a 2-byte big-endian port. For example,
            // port 443 is written as 0x01, 0xBB.
            connectRequest = new byte[10];
            int p = 0;
            connectRequest[p++] = SocksVersion;
            connectRequest[p++] = CommandConnect;
            connectRequest[p++] = 0x00;
            connectRequest[p++] = AddressTypeIPv4;
            addrBytes.CopyTo(connectRequest, p); p += 4;
            connectRequest[p++] = (byte)(targetPort >> 8);
            connectRequest[p]   = (byte)(targetPort & 0xFF);
        }
        else
        {
            var hostBytes = Encoding.ASCII.GetBytes(targetHost);
            // 7 covers the 4 header bytes, the length byte and the 2 port bytes. A host of 11
            // ASCII bytes gives an 18-byte request.
            connectRequest = new byte[7 + hostBytes.Length];
            int p = 0;
            connectRequest[p++] = SocksVersion;
            connectRequest[p++] = CommandConnect;
            connectRequest[p++] = 0x00;
            connectRequest[p++] = AddressTypeDomainName;
            connectRequest[p++] = (byte)hostBytes.Length;
            hostBytes.CopyTo(connectRequest, p); p += hostBytes.Length;
            connectRequest[p++] = (byte)(targetPort >> 8);
            connectRequest[p]   = (byte)(targetPort & 0xFF);
        }
        await stream.WriteAsync(connectRequest, ct);

        // The reply head is version, reply code, reserved byte and the address type of the bound
        // address that follows.
        var connectReplyHead = await ReadExactlyAsync(stream, 4, ct);
        if (connectReplyHead[1] != ReplySucceeded)
            throw new Socks5Exception(Socks5FailureReason.TargetUnreachable,
                $"The proxy couldn't reach {targetHost}:{targetPort} (SOCKS5 reply code {connectReplyHead[1]}).");

        int boundAddrLen;
        // Works out the bound address length: 4 for IPv4, 16 for type 0x04, or a one-byte length
        // prefix for a domain name.
        switch (connectReplyHead[3])
        {
            case AddressTypeIPv4:
                boundAddrLen = 4;
                break;
            case 0x04:
                boundAddrLen = 16;
                break;
            case AddressTypeDomainName:
                var lenByte = await ReadExactlyAsync(stream, 1, ct);
                boundAddrLen = lenByte[0];
                break;
            default:
                throw new Socks5Exception(Socks5FailureReason.ProxyUnreachable,
                    "Proxy returned an unrecognized address type.");
        }
        // Drains the bound address plus its 2-byte port and discards them, so the whole reply has
        // been read.
        await ReadExactlyAsync(stream, boundAddrLen + 2, ct);
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than asked for. A read of 0 means
    /// the proxy closed the stream.
    /// </summary>
    private static async Task<byte[]> ReadExactlyAsync(NetworkStream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        int totalRead = 0;
        while (totalRead < count)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(totalRead, count - totalRead), ct);
            if (read == 0)
                throw new Socks5Exception(Socks5FailureReason.ProxyUnreachable,
                    "Proxy closed the connection unexpectedly.");
            totalRead += read;
        }
        return buffer;
    }

    private static async Task<IPAddress?> TryResolveIPv4Async(string host, CancellationToken ct)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
            // An empty result gives null, which selects the domain-name form of CONNECT.
            return addresses.FirstOrDefault();
        }
        catch
        {
            // Any failure, including cancellation of the lookup, yields null instead of
            // propagating.
            return null;
        }
    }
}

/// <summary>
/// Carries a Socks5FailureReason alongside the message, so callers can branch on the kind of
/// failure without parsing text.
/// </summary>
public class Socks5Exception : Exception
{
    public Socks5FailureReason Reason { get; }

    public Socks5Exception(Socks5FailureReason reason, string message, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
    }
}
