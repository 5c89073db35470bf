using System.Linq;
using Android.Content;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Dispatching;
using NorvaDex.App.Models;
using NorvaDex.App.Services;
using NorvaDex.App.Platforms.Android;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    // Cap how many third-party proxy rows we show so the list doesn't bloat
    // the home screen. Lowest-latency wins.
    private const int MaxThirdPartyProxyRows = 25;

    private readonly ApiClient _api;
    private readonly SecureStore _secureStore;
    private readonly TunnelManager _tunnelManager;
    private readonly UpdateChecker _updateChecker;
    private readonly SpeedTestService _speedTestService;
    private readonly ConnectionDiagnosticsService _diagnosticsService;
    private readonly NetworkMonitorService _networkMonitor;
    private readonly NetworkSafetyMonitor _safetyMonitor;
    private List<ServerRowViewModel> _rows = [];
    private List<ThirdPartyProxyRowViewModel> _proxyRows = [];

    // Tracks which endpoint (and, when not a pool server, which third-party
    // proxy) is currently tunneled. Reset to null while disconnected.
    private Guid? _connectedSessionId;
    private Guid? _connectedServerId;
    private Guid? _connectedProxyId;
    private DateTimeOffset? _connectedSince;
    private string? _connectedGatewayIp;
    private string? _connectedPublicIp;
    private IDispatcherTimer? _statusTimer;
    private bool _didCheckForUpdate;
    private bool _didShowTermsGate;
    private bool _didShowFreeTrialEndedNotice;
    private bool _didTryAutoConnect;
    private string _myRole = "User";
    private int _unreadTicketCount;
    private CancellationTokenSource? _connectCts;
    private CancellationTokenSource? _speedTestCts;
    private bool _isFreeTier;
    private bool _dedicatedTestMode;
    // Local obfuscation TCP relay; null while not in use.
    private ObfsTunnelRelay? _obfsRelay;


    // ~20s poll picks up scheduled-availability auto-connect even while idle.
    private IDispatcherTimer? _scheduleTimer;
    // Anti-flap guard: once a window has prompted a scheduled disconnect, don't
    // re-prompt for the same window until the user manually reconnects.
    private string? _lastScheduleTriggerKey;

    // Reloads the account and server list every minute while the page is up,
    // so server changes show without navigating away and back.
    private IDispatcherTimer? _listRefreshTimer;
    private bool _didLoadAdBanner;

    // State for diagnostics and auto-reconnect while connected.
    private CancellationTokenSource? _autoDiagnosticsCts;
    private CancellationTokenSource? _autoReconnectDebounceCts;
    private bool _periodicDiagnosticsInFlight;

    public ServersPage(ApiClient api, SecureStore secureStore, TunnelManager tunnelManager, UpdateChecker updateChecker, SpeedTestService speedTestService, ConnectionDiagnosticsService diagnosticsService, NetworkMonitorService networkMonitor, NetworkSafetyMonitor safetyMonitor)
    {
        InitializeComponent();
        // The list rows are built in code, so their templates are attached here.
        ServersList.ItemTemplate = CreateServerItemTemplate();
        ThirdPartyProxyList.ItemTemplate = CreateThirdPartyProxyTemplate();
        _api = api;
        _secureStore = secureStore;
        _tunnelManager = tunnelManager;
        _updateChecker = updateChecker;
        _speedTestService = speedTestService;
        _diagnosticsService = diagnosticsService;
        _networkMonitor = networkMonitor;
        _safetyMonitor = safetyMonitor;
        _networkMonitor.NetworkChanged += OnNetworkChanged;
        _networkMonitor.Start();
        // Both timers are created and started in the constructor and run for the page's lifetime
        // (until log-out or a 401 drops it), not only while it is visible; so do the
        // network-change handler and the hook below.
        _scheduleTimer = Dispatcher.CreateTimer();
        _scheduleTimer.Interval = TimeSpan.FromSeconds(20);
        _scheduleTimer.Tick += async (_, _) => await CheckScheduleAsync();
        _scheduleTimer.Start();
        _listRefreshTimer = Dispatcher.CreateTimer();
        _listRefreshTimer.Interval = TimeSpan.FromSeconds(60);
        _listRefreshTimer.Tick += async (_, _) => await LoadAsync();
        _listRefreshTimer.Start();
        // The static hook lets MainActivity trigger a connect on this page instance. A later
        // instance would replace it.
        MainActivity.OnUnsafeNetworkConnectRequested = () => { _ = ConnectToBestAvailableServerAsync(); };
    }

    private DateTimeOffset _suppressNetworkChangeUntil = DateTimeOffset.MinValue;

    /// Reconciles the unsafe-network watchdog with the Settings switch: starts
    /// it while the switch is on, stops it when it's off.
    public async Task RefreshUnsafeNetworkWatchdogAsync()
    {
        var enabled = await _secureStore.GetUnsafeNetworkAlertsEnabledAsync();
        // With alerts off, no location permission is requested and the watchdog is stopped.
        if (enabled)
        {
            // Location is requested here, when the feature actually turns on.
            await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

            MainActivity.StartUnsafeNetworkWatchdog();
        }
        else
        {
            MainActivity.StopUnsafeNetworkWatchdog();
        }
    }

    private async Task ConnectToBestAvailableServerAsync()
    {
        // If the list was never loaded, for example when the request comes in before the page
        // appears, it is fetched first.
        if (_rows.Count == 0)
        {
            await LoadAsync();
        }

        // This picks the lowest-ping enabled server that isn't the current connection. Unpinged
        // servers are ranked last. If nothing qualifies, no connection is attempted.
        var best = _rows
            .Where(r => r.IsActionEnabled && !r.IsConnected)
            .OrderBy(r => r.PingMs ?? int.MaxValue)
            .FirstOrDefault();

        if (best is not null)
        {
            await ConnectAsync(best);
        }
    }

    private static void ShowVpnConnectedNotification(string serverName)
        => VpnStatusNotifier.ShowConnected(serverName);

    private async Task RequestNeededPermissionsAsync()
    {
        if (await _secureStore.GetDidRequestInitialPermissionsAsync())
        {
            return;
        }

        // Marked done up front, not at the end, so a failed/denied request
        // never just silently re-retries on every single app foreground --
        // the user can always grant later from the OS's own app settings.
        await _secureStore.SetDidRequestInitialPermissionsAsync();

        await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        await Permissions.RequestAsync<Permissions.PostNotifications>();

        try
        {
            var context = global::Android.App.Application.Context;
            var packageName = context.PackageName;
            // The cast is null-checked because GetSystemService can return null.
            var powerManager = (global::Android.OS.PowerManager?)context.GetSystemService(Context.PowerService);
            if (powerManager is not null && !powerManager.IsIgnoringBatteryOptimizations(packageName))
            {
                var batteryIntent = new Intent(global::Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                batteryIntent.SetData(global::Android.Net.Uri.Parse($"package:{packageName}"));
                // NewTask is required because the intent is started from the application context,
                // not an activity.
                batteryIntent.AddFlags(ActivityFlags.NewTask);
                context.StartActivity(batteryIntent);
            }
        }
        catch
        {
            // Some OEM ROMs restrict this system-settings intent even when the
            // underlying permission is otherwise grantable -- never worth
            // blocking or failing the rest of the app over.
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        UpdateWindowTitle(StatusLabel.Text);
        SetVersionFooter();

        await EnsureDeviceKeyPairAsync();

        // Asks for location / notifications / battery-optimization exemption
        // exactly once (gated by a persisted flag). Denial is harmless.
        await RequestNeededPermissionsAsync();

        await LoadAsync();

        // Automatically reconnect to the user's last server when the app
        // appears while disconnected -- only when the user has opted in.
        if (!_didTryAutoConnect && _connectedSessionId is null)
        {
            _didTryAutoConnect = true;

            var autoConnect = await _secureStore.GetAutoConnectEnabledAsync();
            // Auto-connect is skipped on a trusted network, and the last server ID is then not
            // read at all.
            if (autoConnect && await IsOnTrustedNetworkAsync())
            {
                autoConnect = false; // no auto-connect on a trusted network
            }
            string? lastServerIdRaw = null;
            if (autoConnect)
            {
                lastServerIdRaw = await _secureStore.GetLastServerIdAsync();
            }
            if (autoConnect && lastServerIdRaw is not null && Guid.TryParse(lastServerIdRaw, out var lastServerId))
            {
                var match = _rows.FirstOrDefault(r => r.Id == lastServerId);
                // The last server is only used if it is still in the list and its action is
                // enabled. Otherwise nothing is connected.
                if (match is not null && match.IsActionEnabled)
                {
                    // Same path as the row's normal Connect button.
                    await ConnectAsync(match);
                }
            }
        }

        // A quick-tile toggle queued by MainActivity is handled here, once
        // this page is visible.
        if (MainActivity.PendingQuickTileToggle)
        {
            // The pending flag is cleared before it is handled, so a re-entrant OnAppearing won't
            // process the same toggle twice.
            MainActivity.PendingQuickTileToggle = false;
            await HandleQuickTileToggleAsync();
        }

        // An unsafe-network connect request queued by MainActivity is
        // handled here as well.
        if (MainActivity.PendingUnsafeNetworkConnect)
        {
            MainActivity.PendingUnsafeNetworkConnect = false;
            await ConnectToBestAvailableServerAsync();
        }

        await RefreshUnsafeNetworkWatchdogAsync();

        if (!_didCheckForUpdate)
        {
            _didCheckForUpdate = true;
            await CheckForUpdateAsync();
        }

        await RefreshSupportBadgeAsync();
    }

    private async Task RefreshSupportBadgeAsync()
    {
        try
        {
            var tickets = await _api.GetMyTicketsAsync();
            // A ticket counts as unread only if support has read it and the user hasn't opened it
            // since its last activity. Last activity is the newest reply's time, or the ticket's
            // own time when there are no replies.
            _unreadTicketCount = tickets.Count(t =>
            {
                var lastActivity = t.Replies.Count > 0 ? t.Replies[^1].CreatedAt : t.CreatedAt;
                return t.SupportLastReadAt is not null
                    && (t.UserLastReadAt is null || t.UserLastReadAt.Value < lastActivity);
            });
        }
        catch
        {
            // Best-effort -- no badge is a fine fallback if this can't load.
            return;
        }

        // The badge is left unchanged when the fetch fails, because the catch returns before this
        // line.
        SupportBadgeDot.IsVisible = _unreadTicketCount > 0;
    }

    private async Task CheckForUpdateAsync()
    {
        var update = await _updateChecker.CheckAsync();
        if (update is null)
        {
            return;
        }

        var proceed = await DisplayAlert(
            "Update available",
            $"NorvaDex {update.Version} is available (you have {AppVersion.Display}). Update now?",
            "Update",
            "Later");

        if (proceed)
        {
            await Navigation.PushAsync(new UpdatingPage(_updateChecker, update));
        }
    }

    private void SetVersionFooter()
    {
        var version = AppVersion.Display;

        // Android's own install time (when this exact APK was installed or last
        // replaced) serves as the "release date" shown in the footer.
        var updatedText = "unknown";
        try
        {
            var context = global::Android.App.Application.Context;
            var packageInfo = context.PackageManager!.GetPackageInfo(context.PackageName!, 0)!;
            // LastUpdateTime is in Unix milliseconds and is converted to local time for display.
            var installed = DateTimeOffset.FromUnixTimeMilliseconds(packageInfo.LastUpdateTime).LocalDateTime;
            updatedText = installed.ToString("MMM d, yyyy");
        }
        catch
        {
            // Falls back to "unknown" rather than crashing the page over a
            // cosmetic footer label -- never expected to actually throw.
        }

        VersionFooterLabel.Text = $"NorvaDex v{version} · Updated {updatedText}";
    }

    private async Task EnsureDeviceKeyPairAsync()
    {
        // A brand-new WireGuard key pair is generated the first time this runs on a
        // given install; every later launch reuses the same one.
        var existingKey = await _secureStore.GetWgPrivateKeyAsync();
        // A non-empty stored private key means a key pair already exists. Regenerating it would
        // change the public key registered for this device.
        if (!string.IsNullOrEmpty(existingKey))
        {
            return;
        }

        var (privateKey, publicKey) = WireGuardKeyGenerator.GenerateKeyPair();
        await _secureStore.SetWgKeyPairAsync(privateKey, publicKey);
    }

    private async Task LoadAsync()
    {
        try
        {
            var meTask = _api.GetMeAsync();
            var serversTask = _api.GetServersAsync(_dedicatedTestMode);
            // The account and the server list are fetched in parallel. Once both have completed,
            // .Result does not block.
            await Task.WhenAll(meTask, serversTask);
            var me = meTask.Result;
            var servers = serversTask.Result;

            _myRole = me.Role;
            // The terms and free-trial notices each show at most once per page instance, because
            // the flag is set before the UI is shown. Without it, the 60-second refresh timer
            // would stack modals.
            if (me.NeedsTermsAcceptance && !_didShowTermsGate)
            {
                _didShowTermsGate = true;
                // Modal so the terms flow can't be skipped with the back button.
                var termsPage = App.Services.GetRequiredService<TermsGatePage>();
                await Navigation.PushModalAsync(termsPage);
            }
            if (me.NeedsFreeTrialEndedNotice && !_didShowFreeTrialEndedNotice)
            {
                _didShowFreeTrialEndedNotice = true;
                var wantsUpgrade = await DisplayAlert(
                    "Your free trial has ended",
                    "You're back on the Free plan now - ad-supported, rate-limited, same as always. No charge, nothing to cancel. Want to keep the full-speed, ad-free experience you just tried?",
                    "Upgrade",
                    "Continue on Free");
                // The acknowledgement runs whatever the user picks in the alert, so the server
                // stops flagging the notice.
                try
                {
                    await _api.AcknowledgeFreeTrialEndedAsync();
                }
                catch
                {
                    // Shouldn't matter if this fails -- worst case the notice shows one more time.
                }

                if (wantsUpgrade)
                {
                    OnUpgradeClicked(this, EventArgs.Empty);
                }
            }
            PlanLabel.Text = FormatTierName(me.Tier);
            if (me.SubscriptionRenewsAt is { } renewsAt)
            {
                RenewalInfoLabel.Text = me.SubscriptionCancelAtPeriodEnd
                    ? $"Cancelled — access ends {renewsAt.LocalDateTime:MMMM d, yyyy}"
                    : $"Renews {renewsAt.LocalDateTime:MMMM d, yyyy}";
                RenewalInfoLabel.IsVisible = true;
            }
            else
            {
                RenewalInfoLabel.IsVisible = false;
            }
            var isFree = me.Tier == "Free";
            _isFreeTier = isFree;
            UpgradeButton.IsVisible = isFree;
            // Both loaders are started without awaiting, so a failure inside them never reaches
            // the catch blocks below. The proxy loader handles its own errors.
            LoadAdBannerAsync(isFree);
            LoadThirdPartyProxiesAsync();
            TopUpButton.IsVisible = me.Tier == "PayPerUse";
            BalanceStack.IsVisible = me.Tier == "PayPerUse";
            if (me.Tier == "PayPerUse")
            {
                // BalanceCents is shown in dollars, so 1234 becomes "$12.34".
                BalanceLabel.Text = $"${me.BalanceCents / 100.0:0.00}";
                // A worked example: 250 cents at 5 cents per minute gives an estimate of 50.0
                // minutes. The division is done in double, so a rate of 0 yields infinity or NaN
                // rather than throwing.
                var estimatedMinutes = (double)me.BalanceCents / me.PayPerUseRateCentsPerMinute;
                BalanceEstimateLabel.Text = FormatMinutesEstimate(estimatedMinutes);
            }

            _rows = servers.Select(s => new ServerRowViewModel(s)).ToList();

            // Rebuilt rows start with no connection state, so the connected flags have to be
            // re-applied after every reload or the one-minute refresh would drop them.
            if (_connectedServerId is { } connectedId)
            {
                foreach (var row in _rows)
                {
                    row.IsConnected = row.Id == connectedId;
                    row.OtherServerConnected = row.Id != connectedId;
                }
            }

            ServersList.ItemsSource = _rows;

            // Pings are measured after the list is already shown, so the rows appear at once and
            // are re-sorted in a second pass. Rows with no ping sort last via int.MaxValue. The
            // continuation runs on the default scheduler, so only the assignment to _rows and
            // ItemsSource is marshalled back to the main thread.
            _ = Task.WhenAll(_rows.Select(row => row.MeasurePingAsync()))
                .ContinueWith(_ =>
                {
                    if (_rows.Count == 0)
                    {
                        return;
                    }
                    // This reads whatever _rows holds when the pings finish. A later LoadAsync can
                    // have replaced it in the meantime, in which case the newer list is the one
                    // sorted and shown; one that replaces it after this read keeps its own rows.
                    var rowsSnapshot = _rows;
                    var sorted = rowsSnapshot.OrderBy(r => r.PingMs ?? int.MaxValue).ToList();
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (_rows != rowsSnapshot) return;
                        _rows = sorted;
                        ServersList.ItemsSource = _rows;
                    });
                }, TaskScheduler.Default);

        }
        catch (ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _secureStore.ClearSession();
            _scheduleTimer?.Stop();
            _listRefreshTimer?.Stop();
            _networkMonitor.NetworkChanged -= OnNetworkChanged;
            MainActivity.OnUnsafeNetworkConnectRequested = null;
            Application.Current!.MainPage = new NavigationPage(App.Services.GetRequiredService<LoginPage>());
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load account", ex.Message, "OK");
        }
    }

    private async Task LoadThirdPartyProxiesAsync()
    {
        try
        {
            var proxies = await _api.GetThirdPartyProxiesAsync();
            // Proxies with no recorded latency sort after all measured ones, so they fill the
            // remaining slots up to MaxThirdPartyProxyRows last.
            _proxyRows = proxies
                .OrderBy(p => p.LastCheckLatencyMs ?? int.MaxValue)
                .Take(MaxThirdPartyProxyRows)
                .Select(p => new ThirdPartyProxyRowViewModel(p))
                .ToList();

            // A connected proxy marks every other proxy as taken. A connected pool server marks
            // all proxies as taken, since only one tunnel can be active at a time.
            if (_connectedProxyId is { } connectedProxyId)
            {
                foreach (var row in _proxyRows)
                {
                    row.IsConnected = row.Id == connectedProxyId;
                    row.OtherConnected = row.Id != connectedProxyId;
                }
            }
            else if (_connectedServerId is not null)
            {
                foreach (var row in _proxyRows)
                {
                    row.OtherConnected = true;
                }
            }

            ThirdPartyProxySectionHeader.IsVisible = _proxyRows.Count > 0;
            ThirdPartyProxyList.IsVisible = _proxyRows.Count > 0;
            ThirdPartyProxyList.ItemsSource = _proxyRows;
        }
        catch
        {
            // Best-effort -- an empty section is a fine fallback if this
            // can't load.
            ThirdPartyProxySectionHeader.IsVisible = false;
            ThirdPartyProxyList.IsVisible = false;
        }
    }
}
