/*
 * Runs a fixed series of network health checks and turns each outcome into a labelled pass/fail
 * result with a readable message. RunAsync awaits the checks one after another, so the total time
 * is the sum of their individual waits. Most failures inside a check become a failed result rather
 * than an exception. The checks share a static HttpClient that has no timeout of its own, plus
 * fixed deadline constants. The caller's token reaches the HTTP and DNS checks through linked
 * token sources.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NorvaDex.App.Services;

// Runs a few independent checks that matter to the user and reports plain-English results,
// rather than trusting that the VPN is working just because the tunnel shows "Connected".
public class ConnectionDiagnosticsService
{
    // The client's own timeout is disabled; each check applies its own deadline through a
    // linked CancellationTokenSource instead.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// The environment override changes the connectivity target without a rebuild. Its host is also
    /// the name the DNS check resolves, so the two checks always use the same target.
    /// </summary>
    private static readonly Uri ConnectivityCheckUrl = new(Environment.GetEnvironmentVariable("NORVADEX_CONNECTIVITY_CHECK_URL") ?? "https://connectivity-check.example/");
    private static readonly TimeSpan InternetCheckTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan GatewayCheckTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan DnsCheckTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// With 3 attempts of 8s each and 1.5s between them, the DNS check can take up to 3×8 + 2×1.5 =
    /// 27s before giving up.
    /// </summary>
    private const int DnsCheckAttempts = 3;
    private static readonly TimeSpan DnsCheckRetryDelay = TimeSpan.FromSeconds(1.5);

    // A domain that resolving normally, instead of to 0.0.0.0, signals ad blocking isn't
    // active right now.
    private const string KnownBlockedTestDomain = "doubleclick.net";

    /// <summary>
    /// Reports the innermost exception, because outer ones are often generic wrappers. For example,
    /// an HttpRequestException wrapping a SocketException reports the SocketException type and its
    /// message.
    /// </summary>
    private static string DescribeError(Exception ex)
    {
        var cause = ex;
        while (cause.InnerException != null) cause = cause.InnerException;
        return $"{cause.GetType().Name}: {cause.Message}";
    }

    /// <summary>
    /// Results come back in the order the checks run: four entries, or five when ad blocking is
    /// expected. When it isn't expected, the ad-block check is left out entirely rather than
    /// reported.
    /// </summary>
    public async Task<List<DiagnosticCheckResult>> RunAsync(string gatewayIp, string serverHost, bool adBlockShouldBeActive, CancellationToken ct = default)
    {
        var results = new List<DiagnosticCheckResult>();

        results.Add(await CheckInternetAsync(ct));
        results.Add(await CheckGatewayAsync(gatewayIp, ct));
        results.Add(await CheckDnsAsync(ct));
        if (adBlockShouldBeActive)
            results.Add(await CheckAdBlockDnsAsync(ct));
        results.Add(await CheckServerLatencyAsync(serverHost, ct));

        return results;
    }

    private static async Task<DiagnosticCheckResult> CheckInternetAsync(CancellationToken ct)
    {
        try
        {
            // The linked source fires on either the caller's token or the 8s deadline, whichever
            // comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(InternetCheckTimeout);
            using var response = await Http.GetAsync(ConnectivityCheckUrl, timeoutCts.Token);
            return response.IsSuccessStatusCode
                ? new("Internet access", true, "Reachable.")
                : new("Internet access", false, $"Got an unexpected response (HTTP {(int)response.StatusCode}).");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter means only the linked deadline, not the caller, caused this cancellation,
            // so it is reported as a timeout. The :0 format renders 8 as "8s".
            return new("Internet access", false, $"Timed out after {InternetCheckTimeout.TotalSeconds:0}s.");
        }
        catch (Exception ex)
        {
            return new("Internet access", false, $"Couldn't reach the internet at all: {DescribeError(ex)}");
        }
    }

    private static async Task<DiagnosticCheckResult> CheckGatewayAsync(string gatewayIp, CancellationToken ct)
    {
        // ?size_mb=1 keeps the response body small.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(GatewayCheckTimeout);
            // Any 2xx status from port 8790 at the caller-supplied gateway address counts as a
            // working tunnel. Other statuses mean something answered, but the check still fails.
            using var response = await Http.GetAsync($"http://{gatewayIp}:8790/download?size_mb=1", timeoutCts.Token);
            return response.IsSuccessStatusCode
                ? new("VPN tunnel", true, "The tunnel is passing traffic to the server.")
                : new("VPN tunnel", false, $"The server responded oddly (HTTP {(int)response.StatusCode}) - try reconnecting.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new("VPN tunnel", false,
                $"Timed out after {GatewayCheckTimeout.TotalSeconds:0}s trying to reach the server through the tunnel. Try disconnecting and reconnecting.");
        }
        catch (Exception ex)
        {
            return new("VPN tunnel", false,
                $"Can't reach the server through the tunnel: {DescribeError(ex)}. Try disconnecting and reconnecting.");
        }
    }

    /// <summary>
    /// Unlike the other checks, this one retries. Each attempt gets a fresh 8s deadline, a timeout
    /// or lookup error is kept, and only the last error shapes the final message.
    /// </summary>
    private static async Task<DiagnosticCheckResult> CheckDnsAsync(CancellationToken ct)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= DnsCheckAttempts; attempt++)
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(DnsCheckTimeout);
                var addresses = await Dns.GetHostAddressesAsync(ConnectivityCheckUrl.Host, timeoutCts.Token);
                return addresses.Length > 0
                    ? new("DNS resolution", true, "Domain names are resolving normally.")
                    : new("DNS resolution", false, "Resolved to nothing - DNS may be misconfigured.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation is rethrown instead of retried, so it ends the whole
                // RunAsync call.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // There is no wait after the final attempt. The wait itself honours the caller's
                // token.
                if (attempt < DnsCheckAttempts)
                    await Task.Delay(DnsCheckRetryDelay, ct);
            }
        }
        // lastError is always set here, because the loop only finishes when every attempt failed.
        // Only the last attempt decides the wording: error, error, timeout gives "Timed out after
        // 8s, 3 attempts."
        var message = lastError is OperationCanceledException
            ? $"Timed out after {DnsCheckTimeout.TotalSeconds:0}s, {DnsCheckAttempts} attempts."
            : $"DNS lookups are failing after {DnsCheckAttempts} attempts: {DescribeError(lastError!)}";
        return new("DNS resolution", false, message);
    }

    private static async Task<DiagnosticCheckResult> CheckAdBlockDnsAsync(CancellationToken ct)
    {
        try
        {
            // AddressFamily.InterNetwork pins this to IPv4 only, where the 0.0.0.0 sentinel
            // compare below applies.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(DnsCheckTimeout);
            var addresses = await Dns.GetHostAddressesAsync(KnownBlockedTestDomain, AddressFamily.InterNetwork, timeoutCts.Token);
            // Blocking counts as confirmed only when some IPv4 answer is 0.0.0.0. An empty result
            // or only real addresses give the not-blocked message.
            return addresses.Any(a => a.ToString() == "0.0.0.0")
                ? new("Ad/tracker blocking", true, "Confirmed: known ad/tracker domains are being blocked.")
                : new("Ad/tracker blocking", false,
                    $"{KnownBlockedTestDomain} resolved normally instead of being blocked - filtering doesn't look active right now.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new("Ad/tracker blocking", false, $"Timed out after {DnsCheckTimeout.TotalSeconds:0}s.");
        }
        catch (Exception ex)
        {
            return new("Ad/tracker blocking", false, $"Couldn't check: {DescribeError(ex)}");
        }
    }

    private static async Task<DiagnosticCheckResult> CheckServerLatencyAsync(string serverHost, CancellationToken ct)
    {
        // Times an ICMP ping to the VPN server host itself, with a fixed 3s ceiling.
        try
        {
            using var ping = new Ping();
            // The ping relies on its own 3000 ms timeout rather than the caller's token.
            var reply = await ping.SendPingAsync(serverHost, 3000);
            if (reply.Status != IPStatus.Success)
                return new("Path to server", false,
                    $"No response ({reply.Status}) - could be your network, or the server blocking ICMP (not necessarily a real problem).");
            // Each bound is exclusive. 99ms is good, 100–249ms passes with a warning, and 250ms or
            // more fails.
            return reply.RoundtripTime switch
            {
                < 100 => new("Path to server", true, $"{reply.RoundtripTime}ms - good."),
                < 250 => new("Path to server", true, $"{reply.RoundtripTime}ms - a bit high but workable."),
                _ => new("Path to server", false, $"{reply.RoundtripTime}ms - quite high, likely your network's route to this server. Try a closer server."),
            };
        }
        catch (Exception ex)
        {
            // Exceptions, such as an unresolvable host name, become a failed result instead of
            // escaping RunAsync.
            return new("Path to server", false, $"Couldn't measure: {DescribeError(ex)}");
        }
    }
}
