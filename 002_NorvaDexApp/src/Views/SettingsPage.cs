using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class SettingsPage : ContentPage
{
    private readonly SecureStore _secureStore;
    private readonly ApiClient _api;
    private bool _loaded;

    public SettingsPage(SecureStore secureStore, ApiClient api)
    {
        // The nav bar is hidden because the page draws its own header with a back button.
        Shell.SetNavBarIsVisible(this, false);
        InitializeComponent();
        _secureStore = secureStore;
        _api = api;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await LoadScheduleAsync();

        AutoConnectSwitch.IsToggled = await _secureStore.GetAutoConnectEnabledAsync();
        UnsafeNetworkAlertsSwitch.IsToggled = await _secureStore.GetUnsafeNetworkAlertsEnabledAsync();
        LaunchAtStartupSwitch.IsToggled = await _secureStore.GetLaunchAtStartupEnabledAsync();
        ObfuscatedModeSwitch.IsToggled = await _secureStore.GetObfuscatedModeEnabledAsync();
        KillSwitchSwitch.IsToggled = await _secureStore.GetKillSwitchEnabledAsync();
        SplitTunnelEntry.Text = await _secureStore.GetSplitTunnelExclusionsAsync();
        await RefreshTrustedNetworksSummaryAsync();

        // Show ad block toggle only for eligible accounts.
        try
        {
            var me = await _api.GetMeAsync();
            AdBlockDivider.IsVisible = me.AdBlockEligible;
            AdBlockRow.IsVisible = me.AdBlockEligible;
            if (me.AdBlockEligible)
                AdBlockSwitch.IsToggled = await _secureStore.GetAdBlockEnabledAsync();
        }
        catch
        {
            AdBlockDivider.IsVisible = false;
            AdBlockRow.IsVisible = false;
        }

        // The tray options only apply on desktop idioms. The switches are still loaded when
        // their rows are hidden.
        var isDesktop = DeviceInfo.Idiom == DeviceIdiom.Desktop;
        MinimizeToTrayDivider.IsVisible = MinimizeToTrayRow.IsVisible = isDesktop;
        AlwaysStartMinimizedDivider.IsVisible = AlwaysStartMinimizedRow.IsVisible = isDesktop;
        MinimizeToTraySwitch.IsToggled = await _secureStore.GetMinimizeToTrayOnCloseAsync();
        AlwaysStartMinimizedSwitch.IsToggled = await _secureStore.GetAlwaysStartMinimizedAsync();

        // The CIDR block-list section and per-app exclusions are shown; the status of the last
        // save stays visible until the next OnAppearing hides it.
        CidrSplitTunnelDivider.IsVisible = true;
        CidrSplitTunnelSection.IsVisible = true;
        SplitTunnelStatus.Text = string.Empty;
        SplitTunnelStatus.IsVisible = false;
        PerAppSplitTunnelDivider.IsVisible = true;
        PerAppSplitTunnelRow.IsVisible = true;
        await RefreshExcludedAppsSummaryAsync();

        // The battery optimization row is shown only while the app is not yet exempt, so it
        // hides once the exemption has been granted and the page appears again.
        var context = Android.App.Application.Context;
        var powerManager = (Android.OS.PowerManager)context.GetSystemService(Android.Content.Context.PowerService)!;
        var needsBatteryExemption = !powerManager.IsIgnoringBatteryOptimizations(context.PackageName);
        BatteryOptimizationDivider.IsVisible = BatteryOptimizationRow.IsVisible = needsBatteryExemption;

        _loaded = true;
    }

    // --- Scheduled connect / disconnect ---

    private static readonly string[] DayAbbreviations = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    private readonly HashSet<int> _selectedScheduleDays = new();
    private readonly List<Button> _scheduleDayButtons = new();

    private async Task LoadScheduleAsync()
    {
        var enabled = await _secureStore.GetScheduleEnabledAsync();
        ScheduleSwitch.IsToggled = enabled;
        ScheduleDetailGrid.IsVisible = enabled;

        if (TimeSpan.TryParse(await _secureStore.GetScheduledConnectTimeAsync(), out var connect))
            ScheduleConnectTimePicker.Time = connect;
        if (TimeSpan.TryParse(await _secureStore.GetScheduledDisconnectTimeAsync(), out var disconnect))
            ScheduleDisconnectTimePicker.Time = disconnect;

        var days = await _secureStore.GetScheduledDaysAsync();
        _selectedScheduleDays.Clear();
        if (!string.IsNullOrWhiteSpace(days))
        {
            foreach (var part in days.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part, out var day))
                    _selectedScheduleDays.Add(day);
            }
        }

        if (_scheduleDayButtons.Count == 0)
        {
            for (var day = 0; day < 7; day++)
            {
                var button = new Button
                {
                    Text = DayAbbreviations[day],
                    FontSize = 11,
                    Padding = new Thickness(8, 4),
                    CornerRadius = 8,
                };
                var capturedDay = day;
                button.Clicked += (_, _) => OnScheduleDayToggled(capturedDay);
                _scheduleDayButtons.Add(button);
                ScheduleDaysRow.Children.Add(button);
            }
        }
        RefreshScheduleDayButtonStyles();
    }

    private void RefreshScheduleDayButtonStyles()
    {
        var selectedBg = (Color)Application.Current!.Resources["BlueBright"];
        var idleBg = (Color)Application.Current!.Resources["BgRaise"];
        for (var day = 0; day < _scheduleDayButtons.Count; day++)
        {
            var selected = _selectedScheduleDays.Contains(day);
            _scheduleDayButtons[day].BackgroundColor = selected ? selectedBg : idleBg;
            _scheduleDayButtons[day].TextColor = selected ? Colors.White : (Color)Application.Current!.Resources["Text"];
        }
    }

    private async void OnScheduleDayToggled(int day)
    {
        if (!_selectedScheduleDays.Remove(day))
            _selectedScheduleDays.Add(day);

        RefreshScheduleDayButtonStyles();
        await _secureStore.SetScheduledDaysAsync(string.Join(",", _selectedScheduleDays));
    }

    private async void OnScheduleToggled(object? sender, ToggledEventArgs e)
    {
        ScheduleDetailGrid.IsVisible = e.Value;
        if (!_loaded)
            return;
        await _secureStore.SetScheduleEnabledAsync(e.Value);
        // The pickers show 09:00 and 17:00 before any time is picked; storing what they show
        // lets the main screen's schedule check act on those times too.
        await SaveScheduleTimesAsync();
    }

    private async void OnScheduleTimePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!_loaded || e.PropertyName != nameof(TimePicker.Time))
            return;
        await SaveScheduleTimesAsync();
    }

    // Stored as "HH:mm" (hours 00-23), the form the main screen compares against the clock; a
    // cleared picker (Time is null in MAUI 10) stores no time.
    private async Task SaveScheduleTimesAsync()
    {
        await _secureStore.SetScheduledConnectTimeAsync(ScheduleConnectTimePicker.Time?.ToString("hh\\:mm") ?? "");
        await _secureStore.SetScheduledDisconnectTimeAsync(ScheduleDisconnectTimePicker.Time?.ToString("hh\\:mm") ?? "");
    }

    // --- Native per-app exclusion picker ---

    private async Task RefreshExcludedAppsSummaryAsync()
    {
        var storedList = await _secureStore.GetExcludedAppPackagesAsync();
        var count = string.IsNullOrWhiteSpace(storedList)
            ? 0
            : storedList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        ExcludedAppsSummaryLabel.Text = count == 0
            ? "Choose apps that should bypass the VPN entirely."
            : $"{count} app{(count == 1 ? "" : "s")} bypass the VPN.";
    }

    private async void OnChooseExcludedAppsClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new ExcludedAppsPage(_secureStore));
    }

    private async Task RefreshTrustedNetworksSummaryAsync()
    {
        var networks = await _secureStore.GetTrustedNetworksAsync();
        TrustedNetworksSummaryLabel.Text = networks.Count == 0
            ? "Auto-connect skips these Wi-Fi networks, e.g. home or work."
            : $"{networks.Count} trusted network{(networks.Count == 1 ? "" : "s")} - auto-connect skips them.";
    }

    private async void OnManageDevicesClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new DevicesPage(_api));
    }

    private async void OnManageTrustedNetworksClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new TrustedNetworksPage(_secureStore));
        await RefreshTrustedNetworksSummaryAsync();
    }

    private async void OnAllowBackgroundClicked(object? sender, EventArgs e)
    {
        // Android's "Don't optimize battery usage for this app" has no
        // programmatic grant - the only way to actually opt out of Doze /
        // App Standby sleep is to deep-link into Settings.
        var context = Android.App.Application.Context;
        var packageName = context.PackageName;
        var powerManager = (Android.OS.PowerManager)context.GetSystemService(Android.Content.Context.PowerService)!;

        if (powerManager.IsIgnoringBatteryOptimizations(packageName))
        {
            BatteryOptimizationDivider.IsVisible = BatteryOptimizationRow.IsVisible = false;
            await DisplayAlert(
                "Already allowed",
                "NorvaDex is already exempt from battery optimization.",
                "OK");
            return;
        }

        try
        {
            var intent = new Android.Content.Intent(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
            intent.SetData(Android.Net.Uri.Parse($"package:{packageName}"));
            intent.AddFlags(Android.Content.ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't open that setting", ex.Message, "OK");
        }
    }

    private async void OnAutoConnectToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetAutoConnectEnabledAsync(e.Value);
    }

    private async void OnUnsafeNetworkAlertsToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetUnsafeNetworkAlertsEnabledAsync(e.Value);

        // The Android foreground watchdog (MainActivity.cs) posts the actual
        // alerts - turning this on starts it, off stops it.
        if (e.Value)
        {
            // Location isn't granted at install, and Android 9+ greys
            // every Wi-Fi SSID API out to nulls without it - prompt now so the
            // current-SSID trust check can actually resolve later.
            await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
#if ANDROID
        if (e.Value)
            MainActivity.StartUnsafeNetworkWatchdog();
        else
            MainActivity.StopUnsafeNetworkWatchdog();
#endif
    }

    private async void OnLaunchAtStartupToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetLaunchAtStartupEnabledAsync(e.Value);
    }

    private async void OnKillSwitchToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetKillSwitchEnabledAsync(e.Value);
    }

    private async void OnObfuscatedModeToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetObfuscatedModeEnabledAsync(e.Value);
    }

    private async void OnAdBlockToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetAdBlockEnabledAsync(e.Value);
    }

    private async void OnMinimizeToTrayToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetMinimizeToTrayOnCloseAsync(e.Value);
    }

    private async void OnAlwaysStartMinimizedToggled(object? sender, ToggledEventArgs e)
    {
        if (!_loaded)
            return;
        await _secureStore.SetAlwaysStartMinimizedAsync(e.Value);
    }

    private async void OnSaveSplitTunnelClicked(object? sender, EventArgs e)
    {
        // An accepted count of 0 with no parse error means the entry was cleared.
        var (accepted, parseError) = ParseSplitTunnelCidrs(SplitTunnelEntry.Text);
        SplitTunnelStatus.IsVisible = true;
        // A parse error takes priority over the count, and the stored list is left as it was.
        if (parseError is not null)
        {
            SplitTunnelStatus.TextColor = Colors.Red;
            SplitTunnelStatus.Text = parseError;
            return;
        }
        await _secureStore.SetSplitTunnelExclusionsAsync(string.Join(",", accepted));
        SplitTunnelStatus.TextColor = (Color)Application.Current!.Resources["Green"];
        SplitTunnelStatus.Text = accepted.Count == 0
            ? "Cleared - no IPs excluded."
            : $"Saved {accepted.Count} CIDR(s). Applies on next connect.";
    }

    // Same rule as the Windows helper's split-tunnel routes: an IPv4 address, a slash and a
    // prefix length of 0..32. The first entry that breaks it is named in the error.
    private static (List<string> Accepted, string? ParseError) ParseSplitTunnelCidrs(string? text)
    {
        var accepted = new List<string>();
        foreach (var cidr in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = cidr.Split('/');
            if (parts.Length != 2
                || !System.Net.IPAddress.TryParse(parts[0], out var ip)
                || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || !int.TryParse(parts[1], out var prefixLength) || prefixLength is < 0 or > 32)
                return (accepted, $"\"{cidr}\" isn't a CIDR range like 192.168.1.0/24.");
            accepted.Add(cidr);
        }
        return (accepted, null);
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
}
