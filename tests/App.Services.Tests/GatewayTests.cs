using System.Net;
using NorvaDex.App.Services;

namespace App.Services.Tests;

/// <summary>
/// The VPN gateway's test listener (port 8790: /download?size_mb=N, /upload read at full speed or, on a
/// slow link, 16 KiB each 50 ms) and a connectivity check (any other path answers 200), on their own
/// loopback addresses so nothing else on 127.0.0.1:8790 clashes.
/// </summary>
public sealed class GatewayStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly bool _slowLink;

    public GatewayStandIn(string ip, bool slowLink = false)
    {
        _slowLink = slowLink;
        _listener.Prefixes.Add($"http://{ip}:8790/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    if (ctx.Request.Url!.AbsolutePath == "/download")
                    {
                        var chunk = new byte[64 * 1024];
                        long left = long.Parse(ctx.Request.QueryString["size_mb"]!) * 1024 * 1024;
                        ctx.Response.ContentLength64 = left;
                        for (; left > 0; left -= chunk.Length)
                            await ctx.Response.OutputStream.WriteAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, left)));
                    }
                    else if (_slowLink)
                    {
                        var buffer = new byte[16 * 1024];
                        while (await ctx.Request.InputStream.ReadAsync(buffer) > 0)
                            await Task.Delay(50);
                    }
                    else
                    {
                        await ctx.Request.InputStream.CopyToAsync(Stream.Null);
                    }
                    ctx.Response.Close();
                }
                catch { ctx.Response.Abort(); }
            });
        }
    }

    public void Dispose() => _listener.Close();
}

public class GatewayTests
{
    // An address of its own, so another run on this machine at the same time keeps its own port 8790.
    private static string NewAddress() => $"127.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(5, 250)}";

    [Fact]
    public async Task Speed_test_counts_the_upload_sent_on_a_link_too_slow_to_finish_one_post()
    {
        var ip = NewAddress();
        using var gateway = new GatewayStandIn(ip, slowLink: true);

        var result = await new SpeedTestService().RunAsync(ip);

        // A 4 MiB post takes about 13 s at 320 KiB/s, longer than the 8 s test.
        Assert.True(result.UploadMbps > 0);
    }

    [Fact]
    public async Task Diagnostics_pass_with_a_working_tunnel_and_flag_an_unreachable_gateway()
    {
        var ip = NewAddress();
        using var gateway = new GatewayStandIn(ip);
        Environment.SetEnvironmentVariable("NORVADEX_CONNECTIVITY_CHECK_URL", $"http://{ip}:8790/");
        var diagnostics = new ConnectionDiagnosticsService();

        var healthy = await diagnostics.RunAsync(ip, "127.0.0.1", adBlockShouldBeActive: false);
        var noGateway = await diagnostics.RunAsync("127.0.0.4", "127.0.0.1", adBlockShouldBeActive: false);

        Assert.Equal(new[] { "Internet access", "VPN tunnel", "DNS resolution", "Path to server" }, healthy.Select(r => r.Name));
        Assert.All(healthy.Take(3), r => Assert.True(r.Passed, r.Detail));
        Assert.False(noGateway[1].Passed);
        Assert.Contains("Can't reach the server through the tunnel", noGateway[1].Detail);
    }
}
