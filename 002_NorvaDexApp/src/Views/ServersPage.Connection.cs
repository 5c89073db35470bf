using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorvaDex.App.Models;
using NorvaDex.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics.Converters;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Storage;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    // Full connect workflow: request a server + WireGuard config from the backend, then hand the
    // config to the local WireGuard tunnel driver.
    private async Task ConnectAsync(ServerRowViewModel row)
    {
        // The ad gate runs before anything else, so declining it leaves no busy state, spinner or
        // cancellation source to clean up.
        if (!await ShowConnectAdGateIfNeededAsync())
        {
            return;
        }

        // Re-read the row from the current list by id so that later flag changes land on the
        // instance the list shows now. The passed row is the fallback when its id is no longer
        // listed.
        row = _rows.FirstOrDefault(r => r.Id == row.Id) ?? row;

        // Only one tunnel at a time. A third-party proxy session blocks a new connect rather than
        // being torn down here.
        if (_connectedProxyId is not null)
        {
            await DisplayAlert("Already connected", "Disconnect from your current third-party proxy first.", "OK");
            return;
        }

        if (!_tunnelManager.IsNativeTunnelAvailable())
        {
            await DisplayAlert("Tunnel driver missing", "NorvaDex's tunnel files are missing from this install. Try reinstalling the app.", "OK");
            return;
        }

        // Failover: try the tapped server first, then fall back to progressively farther-away
        // accessible servers if the selected one is unreachable or won't establish a tunnel. Ordered
        // by ping (reuses measurements already in hand) so we don't have to probe every server first.
        var candidates = new List<ServerRowViewModel> { row };
        // The tapped row stays first even if it is not accessible. Rows with no ping yet sort last
        // (int.MaxValue), and the tapped id is excluded so it is never tried twice.
        candidates.AddRange(_rows
            .Where(r => r.Accessible && r.Id != row.Id)
            .OrderBy(r => r.PingMs ?? int.MaxValue));

        // This field is what an outside cancel acts on. It is disposed and nulled in the finally
        // block, so it only exists while this loop runs.
        _connectCts = new System.Threading.CancellationTokenSource();
        var ct = _connectCts.Token;
        string? lastError = null;
        bool canceled = false;
        try
        {
            foreach (var candidate in candidates)
            {
                // Cancellation is checked before each candidate so no new server is attempted
                // after Cancel, even if the previous attempt returned a plain failure.
                if (ct.IsCancellationRequested) { canceled = true; break; }
                candidate.IsBusy = true;
                SetStatusBusy($"Connecting to {candidate.Name}…");
                var outcome = await TryConnectWithObfuscationFallbackAsync(candidate, ct);
                candidate.IsBusy = false;
                // On success the try is left directly. The finally block still stops the spinner,
                // and the connected UI has already been set up by the attempt.
                if (outcome.Success) { return; }
                if (outcome.Canceled) { canceled = true; break; }
                lastError = outcome.Error;
            }

            // No candidate succeeded.
            StatusLabel.Text = "Not connected";
            StatusDetailGrid.IsVisible = false;
            StatusDetailLabel.IsVisible = false;
            UpdateWindowTitle(StatusLabel.Text);
            await AnimateStatusChangeAsync((Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources["TextFaint"]);
            // No dialog after a cancel, and none if no attempt ever ran. With several candidates
            // only the last error is shown, prefixed so it is not mistaken for the tapped server's
            // error.
            if (!canceled && lastError is not null)
            {
                var msg = candidates.Count > 1
                    ? $"Couldn't connect to any available server. Last error: {lastError}"
                    : lastError;
                await DisplayAlert("Connect failed", msg, "OK");
            }
        }
        finally
        {
            // Single place that resets the spinner state no matter how the loop above exits —
            // whether a candidate succeeded, all candidates failed, or a candidate's
            // TryConnectAsync threw an uncaught exception instead of returning a failure outcome.
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            _connectCts?.Dispose();
            _connectCts = null;
        }
    }

    // Tries a normal tunnel first and, only if that fails to establish (not a user-initiated
    // cancel), retries once using Obfuscated mode automatically. Returns whichever attempt we
    // ended up with.
    private async Task<ConnectAttemptOutcome> TryConnectWithObfuscationFallbackAsync(ServerRowViewModel candidate, System.Threading.CancellationToken ct)
    {
        var primary = await TryConnectAsync(candidate, ct);
        if (primary.Success || primary.Canceled)
        {
            return primary;
        }

        // If the user already has Obfuscated mode on, there's nothing different to retry with.
        if (await _secureStore.GetObfuscatedModeEnabledAsync())
        {
            return primary;
        }

        var fallback = await TryConnectAsync(candidate, ct, forceObfuscation: true);
        if (fallback.Success)
        {
            await DisplayAlert(
                "Connected using Obfuscated mode",
                "A normal connection didn't go through, so Obfuscated mode was used automatically to get you connected. You can turn this off in Settings if you'd like.",
                "OK");
        }

        // If both attempts fail, the normal attempt's outcome is returned, so the reported error
        // comes from the mode the user asked for.
        return fallback.Success ? fallback : primary;
    }

    private async Task<ConnectAttemptOutcome> TryConnectAsync(ServerRowViewModel candidate, System.Threading.CancellationToken ct, bool forceObfuscation = false)
    {
        // Set as soon as the backend returns a session, so that both catch blocks can release a
        // session the server created even when a later step throws.
        Guid? createdSessionId = null;
        try
        {
            // Both halves of the key pair must exist. A missing one becomes an ordinary failure
            // outcome through the general catch.
            var publicKey = await _secureStore.GetWgPublicKeyAsync() ?? throw new InvalidOperationException("Missing device key pair.");
            var privateKey = await _secureStore.GetWgPrivateKeyAsync() ?? throw new InvalidOperationException("Missing device key pair.");
            var adBlockEnabled = await _secureStore.GetAdBlockEnabledAsync();
            var obfuscated = forceObfuscation || await _secureStore.GetObfuscatedModeEnabledAsync();

            var connectResponse = await _api.ConnectAsync(candidate.Id, publicKey, adBlockEnabled, obfuscated, ct);
            createdSessionId = connectResponse.SessionId;

            // Obfuscation is optional — a null block means we connect directly as usual.
            var endpointForTunnel = connectResponse.ServerEndpoint;
            if (connectResponse.Obfuscation is { } obfuscation)
            {
                // The relay is stored in the field before StartAsync. If starting it fails or is
                // canceled, the catch blocks can still find and dispose it.
                _obfsRelay = new ObfsTunnelRelay();
                await _obfsRelay.StartAsync(
                    obfuscation.ObfsHost,
                    obfuscation.ObfsPort,
                    obfuscation.FingerprintSha256,
                    ct);
                endpointForTunnel = $"127.0.0.1:{_obfsRelay.LocalPort}";
            }

            var config = new WireGuardClientConfig(
                privateKey,
                connectResponse.AssignedIp,
                connectResponse.Dns,
                connectResponse.ServerPublicKey,
                endpointForTunnel);

            var killSwitchEnabled = await _secureStore.GetKillSwitchEnabledAsync();
            var splitTunnelExclusions = ParseCommaList(await _secureStore.GetSplitTunnelExclusionsAsync());
            var excludedAppPackages = ParseCommaList(await _secureStore.GetExcludedAppPackagesAsync());
            await _tunnelManager.ConnectAsync(config, killSwitchEnabled, splitTunnelExclusions, excludedAppPackages, ct);

            // The last server is saved only after the tunnel is up. A scheduled connect then
            // reuses a server that actually connected.
            await _secureStore.SetLastServerIdAsync(candidate.Id);

            _connectedSessionId = connectResponse.SessionId;
            _connectedServerId = candidate.Id;
            _connectedSince = DateTimeOffset.UtcNow;
            // Our own tunnel interface coming up reports a network change; ignore it for a while.
            _suppressNetworkChangeUntil = DateTimeOffset.UtcNow + NetworkChangeSuppressionWindow;
            QuickTileState.SetConnected(true, candidate.Name);
            _connectedGatewayIp = connectResponse.GatewayIp;
            _connectedPublicIp = connectResponse.ServerEndpoint.Split(':')[0];

            // The list is looked up again because it may have changed during the awaits above.
            candidate = _rows.FirstOrDefault(r => r.Id == candidate.Id) ?? candidate;
            candidate.IsConnected = true;
            foreach (var other in _rows.Where(r => r.Id != candidate.Id)) { other.OtherServerConnected = true; }

            StatusLabel.Text = "Connected";
            StatusDetailLabel.IsVisible = false;
            StatusDetailGrid.IsVisible = true;
            DetailServerLabel.Text = candidate.Name;
            DetailDurationLabel.Text = "00:00:00";
            DetailIpLabel.Text = connectResponse.AssignedIp;
            DetailTierLabel.Text = candidate.DisplayTier;
            DetailPublicIpLabel.Text = _connectedPublicIp;
            // Traffic and blocking fields start as placeholders. The stats poll fills them once it
            // gets a response.
            DetailDataSavedLabel.Text = "—";
            DetailBytesDownloadedLabel.Text = "—";
            DetailBytesUploadedLabel.Text = "—";
            AdsBlockedGroup.IsVisible = false;
            TrackersBlockedGroup.IsVisible = false;
            BlockingUpsellLabel.IsVisible = false;
            SpeedTestRow.IsVisible = true;
            SpeedTestResultLabel.Text = "";
            DiagnosticsRow.IsVisible = true;
            DiagnosticsResultLabel.Text = "";
            LeakTestRow.IsVisible = true;
            LeakTestResultLabel.Text = "";
            UpdateWindowTitle($"Connected to {candidate.Name}");

            await AnimateStatusChangeAsync((Microsoft.Maui.Controls.Application.Current!.Resources["Green"] as Microsoft.Maui.Graphics.Color)!);
            StartStatusTimer();
            ShowVpnConnectedNotification(candidate.Name);
            ScheduleAutoDiagnostics();
            return new ConnectAttemptOutcome(Success: true, Canceled: false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Canceled before the tunnel was established — roll back the half-created
            // session/relay quietly (no status updates, no error dialog; the user already knows
            // they tapped Cancel).
            try { await _tunnelManager.DisconnectAsync(); } catch { }
            // The relay is nulled even if disposal throws, so a later attempt starts a fresh one.
            if (_obfsRelay is not null) { try { await _obfsRelay.DisposeAsync(); } catch { } _obfsRelay = null; }
            // The backend session is released with no token. This attempt's token is already
            // canceled, and passing it would abort the cleanup call.
            if (createdSessionId is { } abandonedSessionId) { try { await _api.DisconnectAsync(abandonedSessionId); } catch { } }
            return new ConnectAttemptOutcome(Success: false, Canceled: true);
        }
        catch (Exception ex)
        {
            // We may have partially set things up before the failure — unwind whatever exists.
            try { await _tunnelManager.DisconnectAsync(); } catch { }
            if (_obfsRelay is not null) { try { await _obfsRelay.DisposeAsync(); } catch { } _obfsRelay = null; }
            if (createdSessionId is { } abandonedSessionId) { try { await _api.DisconnectAsync(abandonedSessionId); } catch { } }
            // The full exception goes to the console. Only the message goes back as the
            // user-facing error.
            System.Console.WriteLine($"[NorvaDex] TryConnectAsync failed for {candidate.Name}: {ex}");
            return new ConnectAttemptOutcome(Success: false, Canceled: false, Error: ex.Message);
        }
    }

    private async Task DisconnectAsync(ServerRowViewModel row)
    {
        // Background speed test and diagnostics work is stopped before the tunnel goes down, so it
        // does not run against a closing connection.
        _speedTestCts?.Cancel();
        _autoDiagnosticsCts?.Cancel();
        SpeedTestRow.IsVisible = false;
        SpeedTestResultLabel.Text = "";
        DiagnosticsRow.IsVisible = false;
        DiagnosticsResultLabel.Text = "";
        LeakTestRow.IsVisible = false;
        LeakTestResultLabel.Text = "";
        _connectedGatewayIp = null;
        row.IsBusy = true;
        SetStatusBusy($"Disconnecting from {row.Name}…");
        try
        {
            await _tunnelManager.DisconnectAsync();
            if (_obfsRelay is not null)
            {
                await _obfsRelay.DisposeAsync();
                _obfsRelay = null;
            }
        }
        catch (Exception ex)
        {
            // We still flip to "disconnected" below, but tell the user something went wrong.
            await DisplayAlert("Disconnect reported an error", ex.Message, "OK");
        }
        finally
        {
            // The session is released on the server even when the local teardown threw. Local
            // connection state is always cleared afterwards.
            if (_connectedSessionId is { } sessionId)
            {
                try { await _api.DisconnectAsync(sessionId); } catch { /* non-fatal */ }
            }

            _connectedSessionId = null;
            _connectedServerId = null;
            _connectedSince = null;
            _connectedPublicIp = null;
            QuickTileState.SetConnected(false, null);
            row.IsConnected = false;
            row.IsBusy = false;
            // Clears the "another is connected" flag on every other row and every proxy row, which
            // undoes what a successful connect (and the reload after it) set.
            foreach (var other in _rows.Where(r => r.Id != row.Id)) { other.OtherServerConnected = false; }
            foreach (var proxy in _proxyRows) { proxy.OtherConnected = false; }

            StopStatusTimer();
            StatusLabel.Text = "Not connected";
            StatusDetailGrid.IsVisible = false;
            StatusDetailLabel.IsVisible = false;
            UpdateWindowTitle(StatusLabel.Text);
            StatusSpinner.IsRunning = false;
            StatusSpinner.IsVisible = false;
            await AnimateStatusChangeAsync((Microsoft.Maui.Controls.Application.Current!.Resources["TextFaint"] as Microsoft.Maui.Graphics.Color)!);
        }
    }

    private async Task CheckScheduleAsync()
    {
        if (!await _secureStore.GetScheduleEnabledAsync())
        {
            return;
        }

        // Local time, because the scheduled times and days are entered as local wall-clock values.
        var now = DateTime.Now;
        var daysCsv = await _secureStore.GetScheduledDaysAsync();
        if (!string.IsNullOrWhiteSpace(daysCsv))
        {
            // int.Parse throws on a non-numeric entry in the stored list.
            var days = daysCsv
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse)
                .ToHashSet();
            // Values follow DayOfWeek, where Sunday is 0 and Saturday is 6. An empty or blank list
            // means every day.
            if (days.Count > 0 && !days.Contains((int)now.DayOfWeek))
            {
                return;
            }
        }

        // Comparison is at minute precision in 24-hour form, for example "07:05". Any check during
        // that minute matches, so the trigger keys below stop repeats.
        var nowHHmm = now.ToString("HH:mm");

        // Evaluate connect and disconnect independently, guarding each action with its own
        // trigger key so it fires only once in its scheduled minute.
        var connectTime = await _secureStore.GetScheduledConnectTimeAsync();
        var disconnectTime = await _secureStore.GetScheduledDisconnectTimeAsync();
        // Connect only fires when nothing is connected, and it returns before the disconnect
        // check. If both times are the same minute, only the action that fits the current state
        // runs.
        if (!string.IsNullOrEmpty(connectTime) && connectTime == nowHHmm && _connectedServerId is null)
        {
            // The key holds the date, the minute and the action. The same minute on another day,
            // or the other action, is never blocked by it.
            var connectTriggerKey = $"{now:yyyy-MM-dd}T{nowHHmm}-connect";
            if (_lastScheduleTriggerKey == connectTriggerKey)
            {
                return;
            }
            // The key is recorded before connecting. A failed or slow connect is therefore not
            // retried within the same minute.
            _lastScheduleTriggerKey = connectTriggerKey;

            var lastServerIdRaw = await _secureStore.GetLastServerIdAsync();
            var target = Guid.TryParse(lastServerIdRaw, out var lastServerId)
                ? _rows.FirstOrDefault(r => r.Id == lastServerId)
                : null;
            // If the saved server id is unparsable or no longer listed, the first accessible row
            // is used.
            target ??= _rows.FirstOrDefault(r => r.Accessible);
            if (target is null || !_tunnelManager.IsNativeTunnelAvailable())
            {
                return;
            }

            // No cancellation token, because this path has no Cancel button. It goes through the
            // attempt with fallback directly, without the ad gate or multi-server failover.
            await TryConnectWithObfuscationFallbackAsync(target, System.Threading.CancellationToken.None);
            return;
        }

        if (!string.IsNullOrEmpty(disconnectTime) && disconnectTime == nowHHmm && _connectedServerId is { } connectedId)
        {
            var disconnectTriggerKey = $"{now:yyyy-MM-dd}T{nowHHmm}-disconnect";
            if (_lastScheduleTriggerKey == disconnectTriggerKey)
            {
                return;
            }
            _lastScheduleTriggerKey = disconnectTriggerKey;

            var connectedRow = _rows.FirstOrDefault(r => r.Id == connectedId);
            if (connectedRow is not null)
            {
                await DisconnectAsync(connectedRow);
            }
        }
    }

    private void OnNetworkChanged()
    {
        // Only react if we're actually connected.
        if (_connectedServerId is null)
        {
            return;
        }

        // Ignore our own tunnel's interface appearing while an intentional (re)connect is still
        // settling.
        if (DateTimeOffset.UtcNow < _suppressNetworkChangeUntil)
        {
            return;
        }

        // Restart the VPN cleanly once; a newer network change cancels a pending reconnect.
        _autoReconnectDebounceCts?.Cancel();
        // Each change replaces the pending token, so several rapid changes cancel the earlier
        // reconnects.
        var cts = new System.Threading.CancellationTokenSource();
        _autoReconnectDebounceCts = cts;
        // Android calls this on a system thread; the reconnect updates the status card, so it runs
        // on the UI thread. The token is checked once at the start of the reconnect.
        MainThread.BeginInvokeOnMainThread(() => _ = AutoReconnectAsync(cts.Token));
    }

    /// <summary>The tunnel restart on a network change, via <see cref="SilentReconnectAsync"/>.</summary>
    private Task AutoReconnectAsync(System.Threading.CancellationToken ct)
        => SilentReconnectAsync("Network changed - reconnecting to {0}…", ct);

    /// <summary>
    /// Silently tears down the current tunnel session and re-establishes it against the same
    /// server. The status line is updated directly and the transition spins so the change is
    /// always visible.
    /// </summary>
    private async Task SilentReconnectAsync(string statusMessageFormat, System.Threading.CancellationToken ct)
    {
        // A newer network change may already have canceled this one.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        if (_connectedServerId is not { } serverId)
        {
            return;
        }

        var row = _rows.FirstOrDefault(r => r.Id == serverId);
        if (row is null)
        {
            return;
        }

        SetStatusBusy(string.Format(statusMessageFormat, row.Name));

        // The old tunnel's post-connect work must be stopped BEFORE DisconnectAsync below tears
        // the tunnel down — otherwise it would keep hitting the API with a soon-to-be-revoked
        // session id.
        _autoDiagnosticsCts?.Cancel();
        try
        {
            await _tunnelManager.DisconnectAsync();
            if (_obfsRelay is not null)
            {
                await _obfsRelay.DisposeAsync();
                _obfsRelay = null;
            }
        }
        catch
        {
            // Even if the old tunnel didn't tear down cleanly, still try to establish the new one.
        }

        // The old session is released on the server before a new one is requested, so the two
        // sessions never overlap.
        if (_connectedSessionId is { } oldSessionId)
        {
            try { await _api.DisconnectAsync(oldSessionId); } catch { }
        }

        _connectedSessionId = null;
        // Clearing this before the new connect keeps network-change events from starting another
        // reconnect on top of this one.
        _connectedServerId = null;
        _connectedSince = null;
        _connectedGatewayIp = null;
        StopStatusTimer();

        var reconnectOutcome = await TryConnectWithObfuscationFallbackAsync(row, ct);

        StatusSpinner.IsRunning = false;
        StatusSpinner.IsVisible = false;
        // A canceled reconnect leaves the UI as it is, because a newer reconnect is taking over.
        if (!reconnectOutcome.Success && !reconnectOutcome.Canceled)
        {
            // Reconnect attempt failed — drop back to a clean disconnected UI state rather than
            // leaving the row stuck in a busy/connected-looking half state.
            row.IsConnected = false;
            row.IsBusy = false;
            StatusLabel.Text = "Not connected";
            StatusDetailGrid.IsVisible = false;
            StatusDetailLabel.IsVisible = false;
            UpdateWindowTitle(StatusLabel.Text);
            await AnimateStatusChangeAsync((Microsoft.Maui.Controls.Application.Current!.Resources["TextFaint"] as Microsoft.Maui.Graphics.Color)!);
            QuickTileState.SetConnected(false, null);
        }
    }

    private void SetStatusBusy(string message)
    {
        StatusLabel.Text = message;
        StatusDetailGrid.IsVisible = false;
        StatusDetailLabel.IsVisible = false;
        StatusSpinner.IsVisible = true;
        StatusSpinner.IsRunning = true;
        UpdateWindowTitle(message);
    }

    // Cross-fades the status dot color and gives the card a brief scale "bump" - purely visual
    // confirmation that state actually changed, since the text alone can read subtly.
    private async Task AnimateStatusChangeAsync(Microsoft.Maui.Graphics.Color toColor)
    {
        // If the dot has no solid-color fill yet, the animation starts from the target color and
        // does not visibly change.
        var fromColor = (StatusDot.Fill as Microsoft.Maui.Controls.SolidColorBrush)?.Color ?? toColor;

        var colorAnim = new Animation(t =>
        {
            var r = fromColor.Red + (toColor.Red - fromColor.Red) * t;
            var g = fromColor.Green + (toColor.Green - fromColor.Green) * t;
            var b = fromColor.Blue + (toColor.Blue - fromColor.Blue) * t;
            StatusDot.Fill = new Microsoft.Maui.Controls.SolidColorBrush(new Microsoft.Maui.Graphics.Color((float)r, (float)g, (float)b));
        });
        // Redraws every 16 ms (about 60 frames a second) over 280 ms. The handle name lets a new
        // change replace an animation still running.
        colorAnim.Commit(StatusDot, "StatusDotColor", 16, 280, Easing.CubicInOut);

        await StatusFrame.ScaleTo(1.02, 90, Easing.CubicOut);
        await StatusFrame.ScaleTo(1.00, 120, Easing.CubicIn);
    }

    private void StartStatusTimer()
    {
        // Stops any earlier timer, so only one ticking timer exists.
        StopStatusTimer();
        _statusTimer = Dispatcher.CreateTimer();
        _statusTimer.Interval = TimeSpan.FromSeconds(1);
        _statusTimer.Tick += (_, _) =>
        {
            // After a disconnect clears the start time, a tick that is still queued does nothing.
            if (_connectedSince is not { } since)
            {
                return;
            }

            var elapsed = DateTimeOffset.UtcNow - since;
            var durationText = $"{elapsed:hh\\:mm\\:ss}";
            DetailDurationLabel.Text = durationText;
            UpdateWindowTitle($"Connected to {DetailServerLabel.Text} - {durationText}");

            // Poll connection stats every 15 seconds (plenty fresh for a status-card display, without
            // hammering the API). Fire-and-forget so a slow/failed stats call never blocks the 1s
            // elapsed-timer UI tick or a disconnect in flight.
            if ((int)elapsed.TotalSeconds % 15 == 0)
            {
                _ = PollConnectionStatsAsync();
            }

            // Periodic self-diagnostics every 60s. Fire-and-forget, guarded against overlapping
            // passes.
            if ((int)elapsed.TotalSeconds % 60 == 0
                && !_periodicDiagnosticsInFlight)
            {
                // The flag is set before the pass starts and cleared on the UI context when the
                // pass ends, whether it succeeded or faulted.
                _periodicDiagnosticsInFlight = true;
                // A missing diagnostics source means the pass cannot be canceled by a later
                // disconnect.
                _ = RunDiagnosticsAndMaybeOfferFixAsync(silent: true, _autoDiagnosticsCts?.Token ?? System.Threading.CancellationToken.None)
                    .ContinueWith(_ => _periodicDiagnosticsInFlight = false, TaskScheduler.FromCurrentSynchronizationContext());
            }
        };
        _statusTimer.Start();
    }

    private void StopStatusTimer()
    {
        _statusTimer?.Stop();
        _statusTimer = null;
    }

    private async Task PollConnectionStatsAsync()
    {
        // The id is captured once, so the stats and recent blocks always use the same session even
        // if a disconnect clears the field meanwhile.
        if (_connectedSessionId is not { } sessionId)
        {
            return;
        }

        try
        {
            var stats = await _api.GetConnectionStatsAsync(sessionId);
            DetailBytesDownloadedLabel.Text = FormatBytes(stats.BytesDownloaded);
            DetailBytesUploadedLabel.Text = FormatBytes(stats.BytesUploaded);

            if (stats.BlockingEnabled)
            {
                BlockingUpsellLabel.IsVisible = false;
                AdsBlockedGroup.IsVisible = true;
                TrackersBlockedGroup.IsVisible = true;
                DetailAdsBlockedLabel.Text = stats.AdsBlocked.ToString("N0");
                DetailTrackersBlockedLabel.Text = stats.TrackersBlocked.ToString("N0");
                DetailDataSavedLabel.Text = FormatBytes(stats.EstimatedBytesSaved);
                await PollRecentBlocksAsync(sessionId);
            }
            else
            {
                AdsBlockedGroup.IsVisible = false;
                TrackersBlockedGroup.IsVisible = false;
                // Recent blocks are hidden too, so the list from a session that had blocking does
                // not stay on screen.
                RecentBlocksGroup.IsVisible = false;
                DetailDataSavedLabel.Text = "—";
                BlockingUpsellLabel.IsVisible = true;
            }
        }
        catch
        {
            // Keep showing the last known stats on a failed poll.
        }
    }

    private async Task PollRecentBlocksAsync(Guid sessionId)
    {
        try
        {
            var blocks = await _api.GetRecentBlocksAsync(sessionId);
            if (blocks.Count == 0)
            {
                RecentBlocksGroup.IsVisible = false;
                return;
            }

            // Shows at most the first five entries, in the order the API returned them.
            RecentBlocksList.ItemsSource = blocks
                .Take(5)
                .Select(b => $"{b.BlockedAt.LocalDateTime:HH:mm:ss}  {b.Domain}  ({(b.Category == "tracker" ? "tracker" : "ad")})")
                .ToList();
            RecentBlocksGroup.IsVisible = true;
        }
        catch
        {
            // Same rationale as the stats poll — keep showing whatever was last fetched.
        }
    }

    /// <summary>
    /// Human-readable byte label using decimal powers (1 KB = 1000 B).
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        // Examples: 1_500_000 gives "1.5 MB", 1_234 gives "1 KB" (KB has no decimals), and 999
        // gives "999 B".
        if (bytes >= 1_000_000_000)
        {
            return $"{bytes / 1_000_000_000.0:0.#} GB";
        }
        if (bytes >= 1_000_000)
        {
            return $"{bytes / 1_000_000.0:0.#} MB";
        }
        if (bytes >= 1_000)
        {
            return $"{bytes / 1_000.0:0} KB";
        }
        return $"{bytes} B";
    }

    private static void UpdateWindowTitle(string status)
    {
        // Only the first window is updated. With no window, the update does nothing.
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0
            ? Microsoft.Maui.Controls.Application.Current!.Windows[0]
            : null;
        if (window is not null)
        {
            window.Title = $"NorvaDex | {status}";
        }
    }

    private async void OnUpgradeClicked(object? sender, EventArgs e)
    {
        var choice = await DisplayActionSheet(
            "Choose a plan",
            "Cancel",
            null,
            "Basic",
            "Plus",
            "Pro",
            "Pay per use (full speed, no throttle)");

        // A canceled sheet returns null or "Cancel", and nothing matches, so nothing happens.
        if (choice is "Basic" or "Plus" or "Pro")
        {
            try
            {
                // Always Monthly from this picker.
                var checkout = await _api.CreateCheckoutAsync(choice, "Monthly");
                if (checkout.CheckoutUrl is null)
                {
                    // The plan changed without a checkout redirect.
                    await DisplayAlert("Plan updated", $"You're now on the {choice} plan.", "OK");
                }
                else
                {
                    var page = new CheckoutPage(checkout.CheckoutUrl);
                    await Navigation.PushModalAsync(page);
                    // The plan list is reloaded only after the checkout page reports completion,
                    // so it reflects the result of that checkout.
                    await page.WaitForCompletionAsync();
                }
                await LoadAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Couldn't start checkout", ex.Message, "OK");
            }
        }
        else if (choice == "Pay per use (full speed, no throttle)")
        {
            await StartTopUpAsync();
        }
    }

    private async void OnTopUpClicked(object sender, EventArgs e) => await StartTopUpAsync();

    private async Task StartTopUpAsync()
    {
        var presetChoice = await DisplayActionSheet(
            "Add balance",
            "Cancel",
            null,
            "$10",
            "$25",
            "$50",
            "Custom amount");

        // Anything that is not a preset becomes null here. "Custom amount" fills the value below,
        // and Cancel stays null and returns.
        int? amountCents = presetChoice switch
        {
            "$10" => 1000,
            "$25" => 2500,
            "$50" => 5000,
            _ => null
        };

        if (presetChoice == "Custom amount")
        {
            var input = await DisplayPromptAsync("Add balance", "Amount in dollars (min $2, max $200):", "OK", "Cancel", keyboard: Keyboard.Numeric);
            if (input is null)
            {
                return;
            }

            // The number is parsed with the device's current culture. Limits are inclusive: $2 and
            // $200 are accepted.
            if (!double.TryParse(input, out var dollars) || dollars < 2 || dollars > 200)
            {
                await DisplayAlert("Invalid amount", "Enter an amount between $2 and $200.", "OK");
                return;
            }

            // The amount is rounded to whole cents. For example, 12.5 becomes 1250 and 7.999
            // becomes 800.
            amountCents = (int)Math.Round(dollars * 100);
        }

        if (amountCents is not { } cents)
        {
            return;
        }

        try
        {
            var checkout = await _api.CreateTopUpAsync(cents);
            // With no checkout URL, the top-up needs no redirect and only the reload runs.
            if (checkout.CheckoutUrl is not null)
            {
                var page = new CheckoutPage(checkout.CheckoutUrl);
                await Navigation.PushModalAsync(page);
                await page.WaitForCompletionAsync();
            }
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't start checkout", ex.Message, "OK");
        }
    }

    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        // The local tunnel is torn down before the session is cleared. The backend session is not
        // released on this path.
        if (_connectedSessionId is not null)
        {
            await _tunnelManager.DisconnectAsync();
        }

        _secureStore.ClearSession();
        // The timers, the network-change handler and the unsafe-network hook would keep the
        // dropped page working: its next reload's 401 would replace the login page, and a network
        // change would reconnect it.
        _scheduleTimer?.Stop();
        _listRefreshTimer?.Stop();
        _networkMonitor.NetworkChanged -= OnNetworkChanged;
        MainActivity.OnUnsafeNetworkConnectRequested = null;
        // The login page is set as the new root, so this page and its navigation stack are
        // dropped.
        Microsoft.Maui.Controls.Application.Current!.MainPage = new NavigationPage(
            App.Services.GetRequiredService<LoginPage>());
    }
}
