using System.Net;
using NorvaDex.App.Services;

namespace App.Services.Tests;

/// <summary>
/// The VPN gateway's test listener (port 8790: /download?size_mb=N) and a connectivity check
/// (any other path answers 200), on their own loopback addresses so nothing else on 127.0.0.1:8790 clashes.
/// </summary>
public sealed class GatewayStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public GatewayStandIn(string ip)
    {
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
    [Fact]
    public async Task Diagnostics_pass_with_a_working_tunnel_and_flag_an_unreachable_gateway()
    {
        // An address of its own, so another run on this machine at the same time keeps its own port 8790.
        var ip = $"127.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(5, 250)}";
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
