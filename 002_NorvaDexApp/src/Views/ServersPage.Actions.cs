using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    private async void OnThirdPartyProxyActionClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: ThirdPartyProxyRowViewModel clicked }) return;
        // Prefer the instance currently in _proxyRows with the same Id, so state changes land on
        // the row the list is showing. Fall back to the button's parameter when no row with that
        // Id is present.
        var row = _proxyRows.FirstOrDefault(r => r.Id == clicked.Id) ?? clicked;

        if (row.IsConnected)
            await DisconnectThirdPartyProxyAsync(row);
        else
            await ConnectThirdPartyProxyAsync(row);
    }

    private async Task ConnectThirdPartyProxyAsync(ThirdPartyProxyRowViewModel row)
    {
        // A server connection and a third-party proxy are mutually exclusive. This path refuses
        // rather than switching automatically.
        if (_connectedServerId is not null)
        {
            await DisplayAlert("Already connected", "Disconnect from your current server first.", "OK");
            return;
        }

        if (!_tunnelManager.IsThirdPartyProxyTunnelAvailable())
        {
            await DisplayAlert("Tunnel driver missing",
                "NorvaDex's third-party-proxy tunnel files are missing from this install. Try reinstalling the app.",
                "OK");
            return;
        }

        row.IsBusy = true;
        SetStatusBusy($"Connecting to {row.Label}…");
        try
        {
            var tunnelToken = await _api.GetThirdPartyProxyTokenAsync(row.Id);
            await _tunnelManager.ConnectThirdPartyProxyAsync(
                new Socks5ProxyConfig(tunnelToken.RelayHost, tunnelToken.RelayPort,
                    tunnelToken.RelayUsername, tunnelToken.Token, "Socks5"));

            _connectedProxyId = row.Id;
            row.IsConnected = true;
            // Every other proxy row and every server row is marked as blocked while this proxy is
            // connected. DisconnectThirdPartyProxyAsync reverses both loops.
            foreach (var r in _proxyRows.Where(r => r.Id != row.Id)) r.OtherConnected = true;
            foreach (var r in _rows) r.OtherServerConnected = true;

            StatusLabel.Text = "Connected";
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            UpdateWindowTitle($"Connected to {row.Label}");
            await AnimateStatusChangeAsync((Color)Application.Current!.Resources["Green"]);
            ShowVpnConnectedNotification(row.Label);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Not connected";
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            UpdateWindowTitle(StatusLabel.Text);
            await DisplayAlert("Couldn't connect", ex.Message, "OK");
        }
        finally
        {
            // Cleared on both success and failure, so the row's button is never left stuck busy.
            row.IsBusy = false;
        }
    }

    private async Task DisconnectThirdPartyProxyAsync(ThirdPartyProxyRowViewModel row)
    {
        row.IsBusy = true;
        SetStatusBusy($"Disconnecting from {row.Label}…");
        try
        {
            await _tunnelManager.DisconnectThirdPartyProxyAsync();
        }
        catch (Exception ex)
        {
            // The rows still flip to disconnected below, but the user is told something went wrong.
            await DisplayAlert("Disconnect reported an error", ex.Message, "OK");
        }
        finally
        {
            // Everything in this finally block runs even when the tunnel teardown throws, so the
            // page's state and the rows always end up disconnected.
            _connectedProxyId = null;
            row.IsConnected = false;
            row.IsBusy = false;
            foreach (var r in _proxyRows) r.OtherConnected = false;
            // Server rows stay marked as "other connected" only when a server connection is still
            // recorded, and never the connected row itself. With no server connected, every row is
            // cleared.
            foreach (var r in _rows) r.OtherServerConnected = _connectedServerId is not null && r.Id != _connectedServerId;

            StatusLabel.Text = "Not connected";
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            UpdateWindowTitle(StatusLabel.Text);
            await AnimateStatusChangeAsync((Color)Application.Current!.Resources["TextFaint"]);
        }
    }

    /// <summary>
    /// Fills the three ad slots once, when ads are enabled and the user is on the free tier
    /// (or is an Admin/Owner with ad test mode on). Otherwise the slots stay collapsed.
    /// </summary>
    private async Task LoadAdBannerAsync(bool isFree)
    {
        // Runs at most once. The flag is set only after all three slots are added, so a failure or
        // a disabled config lets a later call try again.
        if (_didLoadAdBanner) return;
        try
        {
            var adsConfig = await _api.GetAdsConfigAsync();
            if (!adsConfig.Enabled) return;

            // Ads apply to free-tier users. Admins and Owners see them only when the server turns
            // on ad test mode.
            var allowAds = isFree || (adsConfig.AdTestMode && (_myRole == "Admin" || _myRole == "Owner"));
            if (!allowAds) return;

            AddBannerSlot(AdContainerTop, adsConfig.AdMobServersBannerUnitId2);
            AddNativeSlot(AdContainerMiddle, adsConfig.AdMobServersBannerUnitId);
            AddBannerSlot(AdContainerBottom, adsConfig.AdMobServersBannerUnitId3);
            _didLoadAdBanner = true;
        }
        catch
        {
            // Non-critical - the ad slots just stay collapsed.
        }
    }

    internal static void AddBannerSlot(Grid container, string? adUnitId)
    {
        if (string.IsNullOrWhiteSpace(adUnitId))
        {
            // An empty or missing unit id collapses the slot to zero height instead of leaving a
            // blank gap.
            container.HeightRequest = 0;
            return;
        }

        container.HeightRequest = 50;
        container.Children.Add(new AdBannerView
        {
            AdUnitId = adUnitId,
            HeightRequest = 50,
            WidthRequest = 320,
            HorizontalOptions = LayoutOptions.Center,
        });
    }

    /// <summary>
    /// Same as <see cref="AddBannerSlot"/>, but for a native ad - reserves a taller 260-high
    /// slot spanning the full width.
    /// </summary>
    internal static void AddNativeSlot(Grid container, string? adUnitId)
    {
        if (string.IsNullOrWhiteSpace(adUnitId))
        {
            container.HeightRequest = 0;
            return;
        }

        container.HeightRequest = 260;
        container.Children.Add(new NativeAdMobView
        {
            AdUnitId = adUnitId,
            HeightRequest = 260,
            HorizontalOptions = LayoutOptions.Fill,
        });
    }

    /// <summary>
    /// Shows the connect-time ad gate (see <see cref="ConnectAdGatePage"/>) when ads apply to
    /// this user, with the same rules as <see cref="LoadAdBannerAsync"/>. Returns true when no
    /// gate is needed; otherwise returns the gate's result.
    /// </summary>
    private async Task<bool> ShowConnectAdGateIfNeededAsync()
    {
        // The same eligibility rules as LoadAdBannerAsync, except the tier comes from _isFreeTier
        // instead of a parameter. Every failure or missing setting lets the connection go ahead.
        AdsConfigResponse adsConfig;
        try
        {
            adsConfig = await _api.GetAdsConfigAsync();
        }
        catch
        {
            // An unreachable config shouldn't block the connection.
            return true;
        }

        if (!adsConfig.Enabled) return true;

        var allowAds = _isFreeTier || (adsConfig.AdTestMode && (_myRole == "Admin" || _myRole == "Owner"));
        if (!allowAds) return true;

        // Without a gate unit id there is nothing to show, so the connection proceeds.
        if (string.IsNullOrWhiteSpace(adsConfig.AdMobConnectGateUnitId)) return true;

        return await ConnectAdGatePage.ShowAsync(Navigation, adsConfig);
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        if (!await WarnIfOfflineAsync()) return;
        await LoadAsync();
    }

    private async void OnPullToRefreshed(object? sender, EventArgs e)
    {
        if (!await WarnIfOfflineAsync())
        {
            // Must also be cleared on the offline path, or the pull-to-refresh spinner would keep
            // spinning.
            ServersRefreshView.IsRefreshing = false;
            return;
        }

        await LoadAsync();
        ServersRefreshView.IsRefreshing = false;
    }

    /// <summary>
    /// Used by both refresh paths (the menu entry and pull-to-refresh). Returns false
    /// (after showing the warning) if there's no internet access, in which case the
    /// caller should not attempt the reload.
    /// </summary>
    private async Task<bool> WarnIfOfflineAsync()
    {
        if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet) return true;

        await DisplayAlert("No internet connection", "You're offline - check your connection and try again.", "OK");
        return false;
    }

    /// <summary>
    /// Whether the current Wi-Fi network (if any) matches this user's saved trusted
    /// network list. Always false when no SSID can be read.
    /// </summary>
    private async Task<bool> IsOnTrustedNetworkAsync()
    {
        var currentSsid = await NetworkNameService.GetCurrentWifiSsidAsync();
        if (currentSsid == null) return false;

        var trustedSsids = await _secureStore.GetTrustedNetworksAsync();
        // SSIDs are compared case-insensitively against the stored list.
        return trustedSsids.Contains(currentSsid, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Toggle requested from the Quick Settings tile. Disconnects from the current
    /// connection if there is one; otherwise reconnects to the last server stored in
    /// the secure store, if it is still in the list and connectable.
    /// </summary>
    private async Task HandleQuickTileToggleAsync()
    {
        if (_connectedSessionId is not null)
        {
            // If the connected server is no longer in the list, nothing is disconnected and no
            // reconnect is attempted.
            var server = _rows.FirstOrDefault(r => r.Id == _connectedServerId);
            if (server is not null) await DisconnectAsync(server);
            return;
        }

        var lastServerIdRaw = await _secureStore.GetLastServerIdAsync();
        // A missing or unparsable stored id silently does nothing.
        if (lastServerIdRaw is null || !Guid.TryParse(lastServerIdRaw, out var serverId)) return;

        var candidate = _rows.FirstOrDefault(r => r.Id == serverId);
        if (candidate is not null && candidate.IsActionEnabled)
            await ConnectAsync(candidate);
    }

    private async void OnSpeedTestClicked(object? sender, EventArgs e)
    {
        if (_connectedGatewayIp is not { } gatewayIp) return;

        SpeedTestButton.IsEnabled = false;
        SpeedTestResultLabel.Text = "Testing…";
        // The source is created fresh for each run and disposed in finally. The field is nulled so
        // any canceller sees null once the run is over.
        _speedTestCts = new CancellationTokenSource();

        try
        {
            var result = await _speedTestService.RunAsync(gatewayIp, _speedTestCts.Token);
            SpeedTestResultLabel.Text = $"↓ {result.DownloadMbps:0.#} Mbps · ↑ {result.UploadMbps:0.#} Mbps";
        }
        catch (OperationCanceledException)
        {
            // Cancelled - leave the result label as it is.
        }
        catch (Exception ex)
        {
            SpeedTestResultLabel.Text = "Speed test failed - " + ex.Message;
        }
        finally
        {
            SpeedTestButton.IsEnabled = true;
            _speedTestCts?.Dispose();
            _speedTestCts = null;
        }
    }

    private async void OnCheckForLeaksClicked(object? sender, EventArgs e)
    {
        if (_connectedPublicIp is not { } expectedIp) return;

        LeakTestButton.IsEnabled = false;
        LeakTestResultLabel.Text = "Checking…";

        try
        {
            var exitIp = await _api.GetWhereAmIAsync();
            // Any difference between the API's reported exit IP and the public IP recorded at
            // connect time is flagged as a possible leak.
            LeakTestResultLabel.Text = exitIp == expectedIp
                ? $"✓ No leak - exiting via {exitIp}"
                : $"⚠ Exiting via {exitIp}, expected {expectedIp} - your real IP may be exposed";
        }
        catch (Exception ex)
        {
            LeakTestResultLabel.Text = "Leak check failed - " + ex.Message;
        }
        finally
        {
            LeakTestButton.IsEnabled = true;
        }
    }

    private async void OnRunDiagnosticsClicked(object? sender, EventArgs e) =>
        await RunDiagnosticsAndMaybeOfferFixAsync(silent: false, CancellationToken.None);

    /// <summary>
    /// Schedules a cancellable background diagnostics run. Any previously scheduled
    /// run is cancelled first, so only the latest one can report.
    /// </summary>
    private void ScheduleAutoDiagnostics()
    {
        // Cancel the previous schedule before replacing the field, so an older pending run stops
        // at its delay or inside the checks. Otherwise two background runs could both raise an
        // alert.
        _autoDiagnosticsCts?.Cancel();
        var cts = new CancellationTokenSource();
        _autoDiagnosticsCts = cts;

        // Fire-and-forget. The only exception handled here is cancellation, and the run's own
        // error paths return quietly in silent mode. The run itself goes back to the UI thread,
        // since a failed check alerts and reconnects.
        _ = Task.Run(async () =>
        {
            try
            {
                // The 5-second delay is cancellable through the same token. A reschedule within
                // that window drops this run before any network check starts.
                await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
                await MainThread.InvokeOnMainThreadAsync(() => RunDiagnosticsAndMaybeOfferFixAsync(silent: true, cts.Token));
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Shared by the manual "Run diagnostics" button and the automatic run. Silent mode
    /// shows nothing on errors or when every check passed, and drops results measured
    /// against a gateway/server that is no longer current. A "Try to fix" reconnect is
    /// offered only when a failed check is one a reconnect can fix.
    /// </summary>
    private async Task RunDiagnosticsAndMaybeOfferFixAsync(bool silent, CancellationToken ct)
    {
        // Diagnostics need both the gateway and a server row with a host. With a proxy-only
        // connection or no connection this returns without doing anything.
        if (_connectedGatewayIp is not { } gatewayIp || _connectedServerId is not { } serverId) return;

        var host = _rows.FirstOrDefault(r => r.Id == serverId)?.Host;
        if (host == null) return;

        if (!silent)
        {
            DiagnosticsButton.IsEnabled = false;
            DiagnosticsResultLabel.Text = "Running checks…";
        }

        System.Collections.Generic.List<DiagnosticCheckResult> results;
        try
        {
            results = await _diagnosticsService.RunAsync(gatewayIp, host, AdsBlockedGroup.IsVisible, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!silent)
                DiagnosticsResultLabel.Text = "Couldn't run diagnostics - " + ex.Message;
            return;
        }
        finally
        {
            if (!silent)
                DiagnosticsButton.IsEnabled = true;
        }

        // Results are measured against the gateway and server captured at the start. A silent run
        // that finishes after a reconnect or disconnect must not report on a connection that has
        // since changed, so it compares both against the current fields before showing anything.
        if (silent && (_connectedGatewayIp != gatewayIp || _connectedServerId != serverId))
            return; // no longer the gateway/server this result was measured against

        var allPassed = results.All(r => r.Passed);
        if (!silent)
            DiagnosticsResultLabel.Text = allPassed ? "All checks passed." : "Some checks failed - see report.";

        // A silent run interrupts the user only when something failed.
        if (silent && allPassed) return;

        var detailLines = results.Select(r => $"{(r.Passed ? "✓" : "✗")} {r.Name}: {r.Detail}");
        var message = string.Join("\n\n", detailLines);
        var title = silent ? "Connection issue detected" : "Connection diagnostics";

        // A reconnect is offered only when at least one failed check is in FixableCheckNames.
        // Other failures just show the report.
        var anyFixable = results.Any(r => !r.Passed && FixableCheckNames.Contains(r.Name));
        if (anyFixable)
        {
            var tryFix = await DisplayAlert(title, message, "Try to fix", "Dismiss");
            if (tryFix)
                await SilentReconnectAsync("Reconnecting to {0} to fix the issue…", CancellationToken.None);
        }
        else
        {
            await DisplayAlert(title, message, "OK");
        }
    }

    private async void OnFastestServerClicked(object? sender, EventArgs e)
    {
        if (_connectedSessionId is not null)
        {
            await DisplayAlert("Already connected", "Disconnect first, then try Connect to fastest again.", "OK");
            return;
        }

        var candidates = _rows.Where(r => r.IsActionEnabled).ToList();
        if (candidates.Count == 0)
        {
            await DisplayAlert("No servers available", "There are no servers your plan can connect to right now.", "OK");
            return;
        }

        FastestButton.IsEnabled = false;
        try
        {
            await Task.WhenAll(candidates.Select(r => r.MeasurePingAsync()));

            var reachable = candidates.Where(r => r.PingMs is not null).ToList();
            // Servers under HighPingThresholdMs are preferred. If none qualify, the lowest ping
            // among all reachable servers is used instead. Unreachable servers, with a null ping,
            // are never chosen.
            var underThreshold = reachable.Where(r => r.PingMs < HighPingThresholdMs).ToList();
            var best = (underThreshold.Count > 0 ? underThreshold : reachable)
                .OrderBy(r => r.PingMs)
                .FirstOrDefault();

            if (best is null)
            {
                await DisplayAlert("Couldn't measure any server",
                    "None of your available servers responded to a ping - try again or pick one manually.", "OK");
                return;
            }

            await ConnectAsync(best);
        }
        finally
        {
            // Re-enabled even when the ping or connect throws.
            FastestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Display-only mapping from a raw stored tier name to user-facing copy.
    /// </summary>
    public static string FormatTierName(string tier) => tier switch
    {
        "PayPerUse" => "Pay Per Usage",
        "FreeTrial" => "Free Trial",
        _ => tier,
    };

    /// <summary>
    /// "Less than 1 min/min/hh min". Uses <see cref="Math.Floor"/> rather than rounding so
    /// e.g. 1.9 minutes reads as "≈ 1 min", not rounded up to "2".
    /// </summary>
    public static string FormatMinutesEstimate(double totalMinutes)
    {
        // Example: 125.7 minutes floors to 125, which shows as "≈ 2h 5m left". 0.9 minutes floors
        // to 0 and shows the "Less than 1 min" text.
        var totalWholeMinutes = (int)Math.Floor(totalMinutes);
        if (totalWholeMinutes < 1) return "Less than 1 min of high-speed time left";

        var hours = totalWholeMinutes / 60;
        var minutes = totalWholeMinutes % 60;
        return hours > 0 ? $"≈ {hours}h {minutes}m left" : $"≈ {totalWholeMinutes} min left";
    }

    private async void OnMenuClicked(object? sender, EventArgs e)
    {
        // The support entry's text changes with the unread count, so it is matched by value before
        // the switch, whose case labels are fixed strings.
        var supportLabel = _unreadTicketCount > 0 ? $"Support ({_unreadTicketCount})" : "Support";

        var isAdmin = _myRole == "Admin" || _myRole == "Owner";
        // Testing control: Owner only.
        var isOwner = _myRole == "Owner";
        var dedicatedTestLabel = _dedicatedTestMode
            ? "Testing: hide other dedicated servers"
            : "Testing: show all dedicated servers";
        var actions = new List<string> { "My account", "Settings", supportLabel };
        if (isAdmin) actions.Add("Admin");
        if (isOwner) actions.Add(dedicatedTestLabel);
        actions.AddRange(new[] { "Refresh", "Check for updates", "Troubleshoot connection", "Log out" });
        var action = await DisplayActionSheet("Menu", "Cancel", null, actions.ToArray());

        if (action == supportLabel)
        {
            OnSupportClicked(sender, e);
            return;
        }

        // The testing entry is added only for Owners, but its label is computed for every role. If
        // the sheet is cancelled, action is null and matches none of the labels.
        if (action == dedicatedTestLabel)
        {
            _dedicatedTestMode = !_dedicatedTestMode;
            await LoadAsync();
            return;
        }

        switch (action)
        {
            case "My account":
                OnAccountClicked(sender, e);
                break;
            case "Settings":
                OnSettingsClicked(sender, e);
                break;
            case "Admin":
                await Navigation.PushAsync(new AdminPage(_api, _myRole));
                break;
            case "Refresh":
                OnRefreshClicked(sender, e);
                break;
            case "Check for updates":
                await OnCheckForUpdatesClicked();
                break;
            case "Troubleshoot connection":
                await OnTroubleshootClicked();
                break;
            case "Log out":
                OnLogoutClicked(sender, e);
                break;
        }
    }

    /// <summary>
    /// Local clear for connections the normal Disconnect buttons can't recover from.
    /// Resets the UI and connection state, best-effort tears down local tunnels/relays,
    /// reports the session closed to the server and reloads the server list, so the user
    /// can connect again.
    /// </summary>
    private async Task OnTroubleshootClicked()
    {
        if (!await DisplayAlert("Troubleshoot connection",
            "This forces any active or stuck connection to disconnect and resets the app's connection state. " +
            "Use this if Disconnect isn't working or the app shows \"Connected\" when it isn't actually working. " +
            "Continue?", "Reset connection", "Cancel"))
            return;

        // Keep the session id before the fields are cleared, so the server can still be told which
        // session to close further down.
        var sessionToClose = _connectedSessionId;
        // App state is reset first and unconditionally. Later cleanup failures are only collected,
        // never rethrown, so the user always ends up in a state from which a connect is possible.
        _connectedServerId = null;
        _connectedProxyId = null;
        _connectedSessionId = null;
        _connectedSince = null;
        _connectedGatewayIp = null;
        _connectedPublicIp = null;
        StopStatusTimer();

        foreach (var row in _rows)
        {
            row.IsConnected = false;
            row.IsBusy = false;
            row.OtherServerConnected = false;
        }

        StatusLabel.Text = "Resetting…";
        StatusDetailGrid.IsVisible = false;
        StatusDetailLabel.IsVisible = false;
        StatusSpinner.IsRunning = true;
        StatusSpinner.IsVisible = true;
        UpdateWindowTitle(StatusLabel.Text);
        await AnimateStatusChangeAsync((Color)Application.Current!.Resources["TextFaint"]);
        QuickTileState.SetConnected(isConnected: false, serverLabel: null);

        var errors = new List<string>();

        // Each teardown step has its own try, so one failure does not skip the remaining steps.
        // Failures are gathered for the summary alert.
        try { await _tunnelManager.DisconnectAsync(); }
        catch (Exception ex) { errors.Add("Server tunnel: " + ex.Message); }

        try { await _tunnelManager.DisconnectThirdPartyProxyAsync(); }
        catch (Exception ex) { errors.Add("Proxy tunnel: " + ex.Message); }

        if (_obfsRelay is not null)
        {
            try { await _obfsRelay.DisposeAsync(); }
            catch (Exception ex) { errors.Add("Obfuscation relay: " + ex.Message); }
            // Set to null even if DisposeAsync threw, so a later reset does not try to dispose the
            // same relay again.
            _obfsRelay = null;
        }

        if (sessionToClose is { } sessionId)
        {
            // Errors from reporting the closed session are ignored and not added to the errors
            // list.
            try { await _api.DisconnectAsync(sessionId); }
            catch { }
        }

        try { await LoadAsync(); }
        catch (Exception ex) { errors.Add("Refreshing the server list: " + ex.Message); }
        finally
        {
            // Runs whether or not the reload succeeded, replacing the "Resetting…" status shown
            // above.
            StatusLabel.Text = "Not connected";
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            UpdateWindowTitle(StatusLabel.Text);
        }

        if (errors.Count > 0)
        {
            await DisplayAlert("Reset attempted",
                "Some cleanup steps reported an error (the app's own state has still been reset):\n\n" +
                string.Join("\n", errors) +
                "\n\nIf the connection still seems stuck at the system level, you may need to remove " +
                "the VPN profile from your device's network/VPN settings as a last resort.",
                "OK");
        }
        else
        {
            await DisplayAlert("Reset complete", "The connection has been reset. Try connecting again.", "OK");
        }
    }

    private async Task OnCheckForUpdatesClicked()
    {
        try
        {
            var update = await _updateChecker.CheckAsync();
            if (update is null)
            {
                await DisplayAlert("Up to date", $"You're on the latest version (v{AppVersion.Display}).", "OK");
                return;
            }

            var confirm = await DisplayAlert("Update available",
                $"NorvaDex {update.Version} is available (you have {AppVersion.Display}). Update now?",
                "Update", "Later");
            if (!confirm) return;

            await Navigation.PushAsync(new UpdatingPage(_updateChecker, update));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't check for updates", ex.Message, "OK");
        }
    }

    private async void OnSupportClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new SupportPage(_api));
    }

    private async void OnAccountClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new AccountPage(_api));
    }

    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new SettingsPage(_secureStore, _api));
    }


    /// <summary>
    /// Splits a comma-separated value into trimmed, non-empty entries.
    /// </summary>
    private static IReadOnlyList<string> ParseCommaList(string? raw) => string.IsNullOrWhiteSpace(raw)
        ? []
        : raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    private async void OnServerActionClicked(object? sender, EventArgs e)
    {
        // Taps from anything other than a Button carrying a ServerRowViewModel are ignored.
        if (sender is not Button { CommandParameter: ServerRowViewModel row }) return;

        // A tap on a row that is still connecting cancels the attempt rather than
        // being treated as a disconnect.
        if (row.IsBusy && !row.IsConnected)
        {
            // Cancelling the token is the only action here. ConnectAsync is expected to observe it
            // and clean up the row itself.
            _connectCts?.Cancel();
            return;
        }

        if (row.IsConnected)
            await DisconnectAsync(row);
        else
            await ConnectAsync(row);
    }

}
