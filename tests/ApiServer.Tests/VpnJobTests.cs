using System.Net;
using System.Net.Sockets;
using NorvaDex.App.Services;

namespace ApiServer.Tests;

/// <summary>Servers, connections, devices, support, proxies and device security through ApiClient.</summary>
[Collection("stand-in")]
public class VpnJobTests(StandIn s)
{
    private static readonly Guid Standard = Guid.Parse("7d1f3c2a-0001-4a6e-9b1e-2f0c5a9e0001");
    private static readonly Guid HighSpeed = Guid.Parse("7d1f3c2a-0003-4a6e-9b1e-2f0c5a9e0003");
    private ApiClient Api => s.Api;

    private static string NewKey() => Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());

    [Fact]
    public async Task Servers_are_accessible_by_tier()
    {
        await s.SignUpAsync();
        var servers = await Api.GetServersAsync();
        Assert.True(servers.Single(x => x.Id == Standard).Accessible);
        Assert.False(servers.Single(x => x.Id == HighSpeed).Accessible);
        var refused = await Assert.ThrowsAsync<ApiException>(() => Api.ConnectAsync(HighSpeed, NewKey()));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        await s.SubscriberAsync();
        Assert.All(await Api.GetServersAsync(), x => Assert.True(x.Accessible));
    }

    [Fact]
    public async Task Connect_obfuscated_then_stats_recent_blocks_and_disconnect()
    {
        await s.SubscriberAsync();
        Assert.Equal("127.0.0.1", await Api.GetWhereAmIAsync());
        var connect = await Api.ConnectAsync(HighSpeed, NewKey(), adBlockEnabled: true, obfuscationRequested: true);
        Assert.Equal(32, Convert.FromBase64String(connect.ServerPublicKey).Length);
        Assert.Equal("127.0.0.4:51820", connect.ServerEndpoint);

        // The app's relay pins the stand-in's certificate by the fingerprint and gets its datagram echoed.
        await using (var relay = new ObfsTunnelRelay())
        {
            var obfs = connect.Obfuscation!;
            await relay.StartAsync(obfs.ObfsHost, obfs.ObfsPort, obfs.FingerprintSha256);
            using var wireGuard = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await wireGuard.SendAsync("handshake"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, relay.LocalPort));
            var echo = await wireGuard.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("handshake", System.Text.Encoding.ASCII.GetString(echo.Buffer));
        }

        using var http = new HttpClient();
        string gateway = $"http://{connect.GatewayIp}:{s.GatewayPort}";
        Assert.Equal(1024 * 1024, (await http.GetByteArrayAsync($"{gateway}/download?size_mb=1")).Length);
        using var blocked = new HttpRequestMessage(HttpMethod.Get, $"{gateway}/pixel") { Headers = { Host = "stats.doubleclick.net" } };
        Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(blocked)).StatusCode);

        var stats = await Api.GetConnectionStatsAsync(connect.SessionId);
        Assert.True(stats.BlockingEnabled);
        Assert.Equal(1, stats.AdsBlocked);
        Assert.True(stats.BytesDownloaded >= 1024 * 1024);
        var block = Assert.Single(await Api.GetRecentBlocksAsync(connect.SessionId));
        Assert.Equal(("stats.doubleclick.net", "ad"), (block.Domain, block.Category));

        Assert.True(Assert.Single(await Api.GetDevicesAsync()).CurrentlyConnected);
        await Api.DisconnectAsync(connect.SessionId);
        Assert.False(Assert.Single(await Api.GetDevicesAsync()).CurrentlyConnected);
        Assert.True((await Api.GetMeAsync()).TotalBytesDownloaded >= 1024 * 1024);
        await Assert.ThrowsAsync<ApiException>(() => Api.GetConnectionStatsAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Devices_are_listed_per_key_and_removed()
    {
        await s.SignUpAsync();
        string key = NewKey();
        var first = await Api.ConnectAsync(Standard, key);
        var again = await Api.ConnectAsync(Standard, key);
        Assert.Equal(first.AssignedIp, again.AssignedIp);
        await Api.ConnectAsync(Standard, NewKey());
        var devices = await Api.GetDevicesAsync();
        Assert.Equal(2, devices.Count);
        Assert.All(devices, d => Assert.Equal("Frankfurt 1", d.ServerName));

        await Api.RemoveDeviceAsync(devices[0].Id);
        Assert.Equal(devices[1].Id, Assert.Single(await Api.GetDevicesAsync()).Id);
        await Assert.ThrowsAsync<ApiException>(() => Api.RemoveDeviceAsync(devices[0].Id));
    }

    [Fact]
    public async Task Tickets_with_an_attachment_replies_and_read_marks()
    {
        var user = await s.SignUpAsync();
        var ticket = await Api.CreateTicketAsync("Can't connect", "It times out.");
        byte[] image = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        var attachment = await Api.UploadTicketAttachmentAsync(ticket.Id, new MemoryStream(image), "shot.png", "image/png");
        Assert.Equal(("shot.png", "image/png", 7L, user.Email), (attachment.FileName, attachment.ContentType, attachment.SizeBytes, attachment.UploadedByEmail));
        Assert.Equal(image, await Api.GetTicketAttachmentBytesAsync(ticket.Id, attachment.Id));

        await s.Owner.UseAsync();
        await Api.ReplyToTicketAsync(ticket.Id, "Try obfuscated mode.");
        await Api.MarkTicketReadAsync(ticket.Id);
        await user.UseAsync();
        await Api.ReplyToTicketAsync(ticket.Id, "Works now.");
        await Api.MarkTicketReadAsync(ticket.Id);

        var mine = Assert.Single(await Api.GetMyTicketsAsync());
        Assert.Equal(("Open", 2), (mine.Status, mine.Replies.Count));
        Assert.True(mine.Replies[0].IsFromSupport);
        Assert.NotNull(mine.SupportLastReadAt);
        Assert.Single(mine.Attachments);

        await s.SignUpAsync();
        await Assert.ThrowsAsync<ApiException>(() => Api.GetTicketAttachmentBytesAsync(ticket.Id, attachment.Id));
    }

    [Fact]
    public async Task Console_proxy_credentials_whitelist_and_third_party_socks5()
    {
        await s.SignUpAsync();
        Assert.False((await Api.GetConsoleProxyStatusAsync()).Eligible);
        Assert.Empty(await Api.GetThirdPartyProxiesAsync());

        await s.Owner.UseAsync();
        await Api.AdminSetFlagAsync("consoleproxy", true);
        await s.SubscriberAsync();
        var generated = await Api.GenerateConsoleProxyCredentialAsync();
        Assert.Equal(16, generated.Password.Length);
        Assert.Equal("my-own-password", (await Api.SetConsoleProxyPasswordAsync("my-own-password")).Password);
        await Assert.ThrowsAsync<ApiException>(() => Api.SetConsoleProxyPasswordAsync("short"));
        var whitelisted = await Api.ActivateConsoleProxyWhitelistAsync();
        var status = await Api.GetConsoleProxyStatusAsync();
        Assert.True(status.Eligible);
        Assert.Equal(("127.0.0.1", generated.Username), (Assert.Single(status.ActiveWhitelist).IpAddress, status.Username));
        Assert.Equal("127.0.0.1", whitelisted.IpAddress);

        var proxy = (await Api.GetThirdPartyProxiesAsync())[0];
        var token = await Api.GetThirdPartyProxyTokenAsync(proxy.Id);
        int apiPort = new Uri(s.BaseUrl).Port;
        await Socks5Client.PreflightAsync(new Socks5ProxyConfig(token.RelayHost, token.RelayPort, token.RelayUsername, token.Token, "Socks5"), "127.0.0.1", apiPort);
        var rejected = await Assert.ThrowsAsync<Socks5Exception>(() =>
            Socks5Client.PreflightAsync(new Socks5ProxyConfig(token.RelayHost, token.RelayPort, token.RelayUsername, "stale-token", "Socks5"), "127.0.0.1", apiPort));
        Assert.Equal(Socks5FailureReason.AuthenticationFailed, rejected.Reason);
    }

    [Fact]
    public async Task Device_security_and_theft_alerts_need_a_paid_plan()
    {
        await s.SignUpAsync();
        Assert.False((await Api.GetDeviceSecurityStatusAsync()).Eligible);
        await Assert.ThrowsAsync<ApiException>(() => Api.SendTheftAlertAsync("failed_unlock", "Android"));

        var user = await s.SubscriberAsync();
        Assert.True((await Api.GetDeviceSecurityStatusAsync()).Eligible);
        await Api.SendTheftAlertAsync("failed_unlock", "Android", "3 attempts");
        await Task.Delay(300);
        Assert.True(s.LogContains($"Theft alert for {user.Email}: failed_unlock on Android 3 attempts"));
    }

    [Fact]
    public async Task Ads_config_follows_the_owners_flags()
    {
        await s.Owner.UseAsync();
        await Api.AdminSetFlagAsync("ads", true);
        var config = await Api.GetAdsConfigAsync();
        Assert.True(config.Enabled);
        Assert.StartsWith("ca-app-pub-", config.AdMobConnectGateUnitId);
        Assert.Equal($"{s.BaseUrl}/house-ad", config.HouseAdUrl);
        await Api.AdminSetFlagAsync("ads", false);
        Assert.False((await Api.GetAdsConfigAsync()).Enabled);
    }
}
