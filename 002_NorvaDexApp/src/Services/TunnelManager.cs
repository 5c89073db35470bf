using Com.Wireguard.Android.Backend;
using Com.Wireguard.Config;
using NorvaDex.App.Platforms.Android;

namespace NorvaDex.App.Services;

/// <summary>
/// Brings up and tears down the native WireGuard tunnel on Android via
/// wireguard-android (GoBackend), and starts/stops the third-party proxy
/// tunnel service. The VPN permission prompt is requested through
/// MainActivity before any tunnel is brought up.
/// </summary>
public class TunnelManager
{
    private static readonly string PreflightTargetHost = Environment.GetEnvironmentVariable("NORVADEX_PREFLIGHT_HOST") ?? "www.gstatic.com";
    private const int PreflightTargetPort = 443;

    // Shared, process-wide tunnel state; a fresh backend/tunnel pair is
    // created for every "on" after an "off" (see DetachBackendAndTunnel).
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static readonly TimeSpan NativeCallTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DisconnectLockTimeout = TimeSpan.FromSeconds(5);

    private static GoBackend? _backend;
    private static ITunnel? _tunnel;
    private const string TunnelName = "norvadex";
    private static CancellationTokenSource? _thirdPartyConnectCts;

    /// <summary>
    /// Android's native GoBackend is always available.
    /// </summary>
    public bool IsNativeTunnelAvailable() => true;

    // The third-party SOCKS5/HTTP-CONNECT proxy tunnel is available on Android
    // (see ThirdPartyProxyVpnService).
    public bool IsThirdPartyProxyTunnelAvailable() => true;

    public async Task ConnectAsync(WireGuardClientConfig config, bool killSwitchEnabled = false, IReadOnlyList<string>? splitTunnelExclusions = null, IReadOnlyList<string>? excludedAppPackages = null, CancellationToken ct = default)
    {
        var context = Android.App.Application.Context;

        await EnsureVpnPermissionAsync(context, ct);

        await Lock.WaitAsync(ct);
        try
        {
            // Lazily create the backend+tunnel for this "on" if needed -
            // DisconnectAsync drops both references rather than reusing them.
            _backend ??= new GoBackend(context);
            _tunnel ??= new SimpleTunnel(TunnelName);

            var wgConfig = BuildConfig(config, splitTunnelExclusions, excludedAppPackages);
            var setStateTask = Task.Run(() => _backend.SetState(_tunnel, ITunnel.State.Up, wgConfig)); // SetState is blocking/synchronous JNI

            var timeoutTask = Task.Delay(NativeCallTimeout, ct);
            // On timeout the native call keeps running on its thread; the lock is released anyway,
            // so a later call may overlap it.
            if (await Task.WhenAny(setStateTask, timeoutTask) == timeoutTask)
                throw new TimeoutException("Timed out waiting for the WireGuard tunnel to come up.");

            // Awaiting again rethrows any exception from the native call; WhenAny only reports
            // which task finished.
            await setStateTask; // surface any exception SetState itself threw
        }
        finally
        {
            Lock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        // The lock wait is bounded so a disconnect can't hang behind a stuck connect.
        if (!await Lock.WaitAsync(DisconnectLockTimeout))
        {
            // Another native call still holds the lock - detach the references
            // instead of issuing a second concurrent call on the backend.
            DetachBackendAndTunnel();
            return;
        }
        try
        {
            if (_backend is not null && _tunnel is not null)
            {
                // No cancellation token here, so a disconnect always tries to complete once it
                // holds the lock.
                var setStateTask = Task.Run(() => _backend.SetState(_tunnel, ITunnel.State.Down, null));

                var timeoutTask = Task.Delay(NativeCallTimeout);
                if (await Task.WhenAny(setStateTask, timeoutTask) == timeoutTask)
                {
                    // The native call hung - detach rather than touch the
                    // same instance again.
                    DetachBackendAndTunnel();
                    return;
                }

                await setStateTask;
            }
        }
        finally
        {
            // Runs on every path, including after a successful Down, so each "on" after an "off"
            // gets a new backend and tunnel.
            DetachBackendAndTunnel();
            Lock.Release();
        }
    }

    /// <summary>
    /// Detaches the current GoBackend/SimpleTunnel references without issuing
    /// any new native call on them, so the next connect builds a fresh pair.
    /// The old objects are disposed in the background after a short delay.
    /// </summary>
    private static void DetachBackendAndTunnel()
    {
        var oldBackend = _backend;
        var oldTunnel = _tunnel;
        _backend = null;
        _tunnel = null;

        // Nothing held, so there's nothing to dispose.
        if (oldBackend is null && oldTunnel is null) return;

        // Disposal is fire-and-forget; failures are only logged and never reach the caller.
        _ = Task.Run(async () =>
        {
            // Wait briefly before disposing the old objects; the old native
            // backend is never called again.
            try { await Task.Delay(TimeSpan.FromSeconds(2)); } catch { }

            try { oldBackend?.Dispose(); } catch (Exception ex) { Log($"Disposing old GoBackend failed: {ex}"); }
            try { oldTunnel?.Dispose(); } catch (Exception ex) { Log($"Disposing old SimpleTunnel failed: {ex}"); }
        });
    }

    private static void Log(string message) => System.Console.WriteLine($"[NorvaDex] {message}");

    /// <summary>
    /// Brings up the third-party proxy tunnel (see
    /// Platforms/Android/ThirdPartyProxyVpnService.cs). The proxy is preflighted
    /// first so a bad or unreachable proxy fails before the VPN permission
    /// prompt or any TUN device is created.
    /// </summary>
    public async Task ConnectThirdPartyProxyAsync(Socks5ProxyConfig proxy, bool killSwitchEnabled = false, CancellationToken ct = default)
    {
        ProxyProtocolSupport.EnsureConnectable(proxy.Protocol);
        // A newer connect cancels any earlier one still waiting, and only the newest source is
        // kept.
        _thirdPartyConnectCts?.Cancel();
        var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _thirdPartyConnectCts = connectCts;
        var linkedCt = connectCts.Token;

        await Socks5Client.PreflightAsync(proxy, PreflightTargetHost, PreflightTargetPort, linkedCt);

        var context = Android.App.Application.Context;
        await EnsureVpnPermissionAsync(context, linkedCt);

        // Any WireGuard tunnel is torn down first so the two tunnels are never up at the same
        // time.
        await DisconnectAsync();

        var resultTcs = new TaskCompletionSource<bool>();
        // The service completes this with true or false once the tunnel is up or has failed; it is
        // set before StartService so the result can't be missed.
        ThirdPartyProxyVpnService.PendingConnectResult = resultTcs;

        var intent = new Android.Content.Intent(context, typeof(ThirdPartyProxyVpnService));
        intent.PutExtra("host", proxy.Host);
        intent.PutExtra("port", proxy.Port);
        intent.PutExtra("username", proxy.Username);
        intent.PutExtra("password", proxy.Password);
        intent.PutExtra("protocol", proxy.Protocol);
        context.StartService(intent);

        // Cancellation, including a later connect or disconnect, ends the wait; awaiting the task
        // then throws a cancellation exception.
        using var cancellationRegistration = linkedCt.Register(() => resultTcs.TrySetCanceled(linkedCt));
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), linkedCt);

        // If cancellation fires first, the delay task completes canceled and wins WhenAny; that
        // ends this wait as canceled and leaves the tunnel to the newer connect or disconnect.
        if (await Task.WhenAny(resultTcs.Task, timeoutTask) == timeoutTask)
        {
            linkedCt.ThrowIfCancellationRequested();
            await DisconnectThirdPartyProxyAsync();
            throw new TimeoutException("Timed out waiting for the third-party proxy tunnel to come up.");
        }

        // False means the service failed to bring the tunnel up.
        if (!await resultTcs.Task)
            throw new InvalidOperationException(
                "The third-party proxy tunnel didn't come up correctly (see tun2socks.log). It's already been disconnected.");
    }

    public Task DisconnectThirdPartyProxyAsync()
    {
        // Also aborts any pending connect so it stops waiting for a result.
        _thirdPartyConnectCts?.Cancel();
        var context = Android.App.Application.Context;
        var intent = new Android.Content.Intent(context, typeof(ThirdPartyProxyVpnService));
        intent.SetAction(ThirdPartyProxyVpnService.ActionDisconnect);
        context.StartService(intent);
        return Task.CompletedTask;
    }

    /// <summary>
    /// VpnService.Prepare must be called by a foreground Activity - the system
    /// shows a one-time dialog if consent hasn't been granted yet.
    /// </summary>
    private static async Task EnsureVpnPermissionAsync(Android.Content.Context context, CancellationToken ct)
    {
        var prepareIntent = Android.Net.VpnService.Prepare(context);
        if (prepareIntent is null) return; // Already granted.

        var tcs = new TaskCompletionSource<bool>();
        // MainActivity completes this from the permission dialog result; a newer request replaces
        // it.
        MainActivity.PendingVpnPermissionRequest = tcs;
        MainActivity.RequestVpnPermission(prepareIntent);

        using var registration = ct.Register(() => tcs.TrySetCanceled(ct));
        // Cancellation makes this await throw instead of waiting for the dialog.
        if (!await tcs.Task)
            throw new System.InvalidOperationException("VPN permission was denied - NorvaDex can't connect without it.");
    }

    private static Com.Wireguard.Config.Config BuildConfig(WireGuardClientConfig config, IReadOnlyList<string>? splitTunnelExclusions, IReadOnlyList<string>? excludedAppPackages)
    {
        var interfaceBuilder = new Com.Wireguard.Config.Interface.Builder()
            .ParsePrivateKey(config.ClientPrivateKey)
            .ParseAddresses(config.AssignedIp)
            .ParseDnsServers(config.Dns);

        // Excluded apps bypass the tunnel entirely.
        if (excludedAppPackages is not null && excludedAppPackages.Count > 0)
            interfaceBuilder = interfaceBuilder.ExcludeApplications(excludedAppPackages.ToList());

        var iface = interfaceBuilder.Build();

        var peer = new Peer.Builder()
            .ParsePublicKey(config.ServerPublicKey)
            .ParseEndpoint(config.ServerEndpoint)
            .ParseAllowedIPs(AllowedIpsExcluding(splitTunnelExclusions))
            .ParsePersistentKeepalive("25")
            .Build();

        return new Com.Wireguard.Config.Config.Builder()
            .SetInterface(iface)
            .AddPeer(peer)
            .Build();
    }

    /// <summary>
    /// The tunnel carries exactly the peer's allowed IPs, so the split-tunnel CIDRs (checked when
    /// saved in Settings) bypass it by splitting 0.0.0.0/0 around each of them.
    /// </summary>
    private static string AllowedIpsExcluding(IReadOnlyList<string>? exclusions)
    {
        static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
        var allowed = new List<(uint Address, int Prefix)> { (0, 0) };
        foreach (var cidr in exclusions ?? [])
        {
            var prefix = int.Parse(cidr.Split('/')[1]);
            var excluded = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(System.Net.IPAddress.Parse(cidr.Split('/')[0]).GetAddressBytes()) & Mask(prefix);
            var next = new List<(uint Address, int Prefix)>();
            foreach (var range in allowed)
            {
                var shared = Math.Min(range.Prefix, prefix);
                // A range apart from the excluded one stays; one inside it goes.
                if ((range.Address & Mask(shared)) != (excluded & Mask(shared))) next.Add(range);
                else if (range.Prefix < prefix)
                    // A wider range keeps, at each bit below its prefix, the half the excluded one is not in.
                    for (var bit = range.Prefix; bit < prefix; bit++)
                        next.Add(((excluded & Mask(bit)) | (~excluded & (1u << (31 - bit))), bit + 1));
            }
            allowed = next;
        }
        return string.Join(", ", allowed.Select(r => $"{r.Address >> 24}.{(r.Address >> 16) & 255}.{(r.Address >> 8) & 255}.{r.Address & 255}/{r.Prefix}"));
    }

    private sealed class SimpleTunnel(string name) : Java.Lang.Object, ITunnel
    {
        public string Name { get; } = name;
        /// <summary>
        /// State changes are ignored; callers rely only on SetState returning or throwing.
        /// </summary>
        public void OnStateChange(ITunnel.State newState) { }
    }
}
