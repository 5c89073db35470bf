// Stand-in for the NorvaDex backend (sign-in, billing and VPN provisioning) and for the other hosts
// the app reaches: the update manifest and file, the connectivity check, the VPN gateway's
// speed-test endpoints, the obfuscation endpoint and the third-party SOCKS5 proxies. Billing never
// takes money: every checkout stays unpaid.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;

namespace NorvaDex.Stubs.ApiServer;

public static class StubServer
{
    /// <summary>
    /// Builds the stand-in from its command line (see README "Stand-ins"): --port, --gateway-port,
    /// --obfs-port, --socks-port, --preflight-port, --owner-email, --owner-password,
    /// --terms-version, --update-version, --update-file, --data, --host (the loopback address it
    /// serves everything on, default 127.0.0.1, so several stand-ins can share this machine).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        Relays.Address = IPAddress.Parse(config["host"] ?? "127.0.0.1");
        int port = config.GetValue("port", 5080);
        int gatewayPort = config.GetValue("gateway-port", 8790);
        var urls = new List<string> { $"http://{Relays.Address}:{port}" };
        // 0 leaves the gateway endpoints on the API port only.
        if (gatewayPort != 0) urls.Add($"http://{Relays.Address}:{gatewayPort}");
        builder.WebHost.UseUrls(urls.ToArray());

        string baseDir = AppContext.BaseDirectory;
        var store = new Store(config["data"] ?? Path.Combine(baseDir, "data", "seed.json"), config.GetValue("terms-version", 1));
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        var log = app.Logger;
        var stop = app.Lifetime.ApplicationStopping;

        if (config["owner-email"] is { Length: > 0 } ownerEmail)
        {
            // The owner account comes from the stand-in's own start settings. It never accepted
            // any terms in the app, so its first login meets the terms gate.
            var owner = store.AddAccount(ownerEmail, config["owner-password"] ?? "", "Owner", "Account");
            owner.Role = "Owner";
        }

        var certificate = Relays.SelfSignedCertificate();
        string fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        var obfs = Relays.Listen(config.GetValue("obfs-port", 0));
        Relays.AcceptLoop(obfs, c => Relays.ServeObfsAsync(c, certificate, store), stop);
        var socks = Relays.Listen(config.GetValue("socks-port", 0));
        Relays.AcceptLoop(socks, c => Relays.ServeSocks5Async(c, store), stop);
        // Stands in for the host the proxy preflight asks to reach (TunnelManager's target,
        // port 443): it only has to accept the connection.
        int preflightPort = config.GetValue("preflight-port", 443);
        if (preflightPort != 0)
        {
            try { Relays.AcceptLoop(Relays.Listen(preflightPort), _ => Task.CompletedTask, stop); }
            catch (Exception ex) { log.LogWarning("Preflight target not served on port {Port}: {Message}", preflightPort, ex.Message); }
        }
        log.LogInformation("Obfuscation endpoint {Host}:{Obfs} (SHA-256 {Fingerprint}), SOCKS5 {SocksHost}:{Socks}", Relays.Address, Relays.PortOf(obfs), fingerprint, Relays.Address, Relays.PortOf(socks));

        string updateFile = config["update-file"] ?? Path.Combine(baseDir, "data", "NorvaDex-update.apk");
        string updateVersion = config["update-version"] ?? "99.0.0";

        MapHosts(app, store, updateFile, updateVersion);
        var api = app.MapGroup("/api");
        // One request at a time: the in-memory store has no locks of its own.
        api.AddEndpointFilter(async (ctx, next) =>
        {
            await store.Gate.WaitAsync();
            try { return await next(ctx); }
            finally { store.Gate.Release(); }
        });
        var env = new Env(store, log, () => Relays.PortOf(obfs), fingerprint, () => Relays.PortOf(socks));
        Endpoints.MapAuth(api, env);
        Endpoints.MapVpn(api, env);
        Endpoints.MapBilling(api, env);
        Endpoints.MapAccount(api, env);
        Endpoints.MapAdmin(api, env);
        return app;
    }

    /// <summary>The endpoints of the other hosts: manifest, download, connectivity, gateway, pages.</summary>
    private static void MapHosts(WebApplication app, Store store, string updateFile, string updateVersion)
    {
        app.MapGet("/downloads/latest-android.json", (HttpRequest req) =>
        {
            using var file = File.OpenRead(updateFile);
            return Results.Json(new Dictionary<string, string>
            {
                ["Version"] = updateVersion,
                ["Url"] = $"{req.Scheme}://{req.Host}/downloads/{Path.GetFileName(updateFile)}",
                ["Hash"] = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(),
            });
        });
        app.MapGet("/downloads/{name}", (string name) => name == Path.GetFileName(updateFile)
            ? Results.File(updateFile, "application/vnd.android.package-archive", enableRangeProcessing: true)
            : Results.NotFound());
        app.MapGet("/connectivity-check", () => Results.NoContent());

        // The VPN gateway's speed test. Bytes count toward the newest open session's stats.
        app.MapGet("/download", async (HttpContext ctx, int? size_mb) =>
        {
            long remaining = (long)(size_mb ?? 1) * 1024 * 1024;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = remaining;
            var chunk = RandomNumberGenerator.GetBytes(64 * 1024);
            while (remaining > 0 && !ctx.RequestAborted.IsCancellationRequested)
            {
                int n = (int)Math.Min(chunk.Length, remaining);
                try { await ctx.Response.Body.WriteAsync(chunk.AsMemory(0, n), ctx.RequestAborted); }
                catch (OperationCanceledException) { break; }
                remaining -= n;
                await CreditAsync(store, n, download: true);
            }
        });
        app.MapPost("/upload", async (HttpContext ctx) =>
        {
            ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            var buffer = new byte[64 * 1024];
            long total = 0;
            int n;
            while ((n = await ctx.Request.Body.ReadAsync(buffer)) > 0) total += n;
            await CreditAsync(store, total, download: false);
            return Results.Ok(new { bytes = total });
        });
        // A request the device's DNS sent to the gateway for a blocklisted domain: the gateway
        // answers nothing and records the block on the newest open session that blocks ads.
        app.MapFallback(async (HttpContext ctx) =>
        {
            string host = ctx.Request.Host.Host;
            var entry = store.Seed.Blocklist.FirstOrDefault(b => host == b.Domain || host.EndsWith("." + b.Domain));
            if (entry is null) return Results.NotFound();
            await store.Gate.WaitAsync();
            try
            {
                if (store.NewestOpenSession() is { AdBlock: true } session) session.Blocks.Add((entry with { Domain = host }, DateTimeOffset.UtcNow));
            }
            finally { store.Gate.Release(); }
            return Results.NoContent();
        });

        app.MapGet("/checkout/{id:guid}", async (Guid id) =>
        {
            await store.Gate.WaitAsync();
            try
            {
                var checkout = store.Checkouts.FirstOrDefault(c => c.Id == id);
                return checkout is null
                    ? Results.NotFound()
                    : Results.Content($"<html><body><h1>Checkout: {WebUtility.HtmlEncode(checkout.Detail)}</h1><p>Awaiting payment. The billing stand-in takes no payments, so this checkout never completes.</p></body></html>", "text/html");
            }
            finally { store.Gate.Release(); }
        });
        app.MapGet("/r/{code}", async (string code) =>
        {
            await store.Gate.WaitAsync();
            try
            {
                var referrer = store.Accounts.FirstOrDefault(a => a.ReferralCode == code);
                if (referrer is null) return Results.NotFound();
                referrer.ReferralClicks++;
                return Results.Content($"<html><body>Sign up with referral code {code}.</body></html>", "text/html");
            }
            finally { store.Gate.Release(); }
        });
        app.MapGet("/house-ad", () => Results.Content("<html><body><h2>NorvaDex Premium</h2><p>No ads, full speed.</p></body></html>", "text/html"));
    }

    private static async Task CreditAsync(Store store, long bytes, bool download)
    {
        await store.Gate.WaitAsync();
        try
        {
            if (store.NewestOpenSession() is not { } session) return;
            if (download) session.BytesDownloaded += bytes;
            else session.BytesUploaded += bytes;
        }
        finally { store.Gate.Release(); }
    }
}

/// <summary>What the endpoint groups share: the store, the log and the relay endpoints.</summary>
public sealed record Env(Store Store, ILogger Log, Func<int> ObfsPort, string Fingerprint, Func<int> SocksPort);
