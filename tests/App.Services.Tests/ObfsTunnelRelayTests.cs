using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorvaDex.App.Services;

namespace App.Services.Tests;

public class ObfsTunnelRelayTests
{
    private static X509Certificate2 SelfSigned(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private static string Fingerprint(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));

    // The obfuscation host's side: TLS, then length-prefixed datagrams; answers each with its bytes reversed.
    private static async Task<byte[]> ServeOneDatagramAsync(TcpListener listener, X509Certificate2 cert)
    {
        using var tcp = await listener.AcceptTcpClientAsync();
        using var tls = new SslStream(tcp.GetStream());
        await tls.AuthenticateAsServerAsync(cert);
        var header = new byte[2];
        await tls.ReadExactlyAsync(header);
        var datagram = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
        await tls.ReadExactlyAsync(datagram);
        var reply = datagram.Reverse().ToArray();
        await tls.WriteAsync(header);
        await tls.WriteAsync(reply);
        await tls.FlushAsync();
        _ = await tls.ReadAsync(new byte[1]); // hold the connection until the relay closes it
        return datagram;
    }

    [Fact]
    public async Task Carries_wireguard_datagrams_both_ways_over_tls()
    {
        using var cert = SelfSigned("obfs.test");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = ServeOneDatagramAsync(listener, cert);

        await using (var relay = new ObfsTunnelRelay())
        {
            await relay.StartAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, Fingerprint(cert).ToLowerInvariant());

            using var wireGuard = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var packet = new byte[] { 1, 2, 3, 4, 5 };
            await wireGuard.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, relay.LocalPort));
            var reply = await wireGuard.ReceiveAsync().WaitAsync(TimeSpan.FromMinutes(1));

            Assert.Equal(new byte[] { 5, 4, 3, 2, 1 }, reply.Buffer);
        }
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await server.WaitAsync(TimeSpan.FromMinutes(1)));
        listener.Stop();
    }

    [Fact]
    public async Task Refuses_a_host_whose_certificate_does_not_match_the_pin()
    {
        using var cert = SelfSigned("obfs.test");
        using var other = SelfSigned("someone-else");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = ServeOneDatagramAsync(listener, cert);

        await using var relay = new ObfsTunnelRelay();
        await Assert.ThrowsAsync<AuthenticationException>(() =>
            relay.StartAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, Fingerprint(other)));
        listener.Stop();
    }
}
