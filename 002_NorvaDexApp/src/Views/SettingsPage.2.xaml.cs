using System.Runtime.InteropServices;
using NorvaDex.App.Services;
using NorvaDex.App.ViewModels;
using NorvaDex.Core.Api;

namespace NorvaDex.App.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// All controls are created in code by InitializeComponent, not loaded from XAML.
    /// </summary>
    private Switch AutoConnectSwitch;
    private Switch UnsafeNetworkAlertsSwitch;
    private Switch LaunchAtStartupSwitch;
    private Label TrustedNetworksSummaryLabel;
    private Switch ScheduleSwitch;
    private Grid ScheduleDetailGrid;
    private TimePicker ScheduleConnectTimePicker;
    private TimePicker ScheduleDisconnectTimePicker;
    private HorizontalStackLayout ScheduleDaysRow;
    private BoxView AdBlockDivider;
    private Grid AdBlockRow;
    private Switch AdBlockSwitch;
    private Switch ObfuscatedModeSwitch;
    private Switch KillSwitchSwitch;
    private BoxView MinimizeToTrayDivider;
    private Grid MinimizeToTrayRow;
    private Switch MinimizeToTraySwitch;
    private BoxView AlwaysStartMinimizedDivider;
    private Grid AlwaysStartMinimizedRow;
    private Switch AlwaysStartMinimizedSwitch;
    private BoxView CidrSplitTunnelDivider;
    private VerticalStackLayout CidrSplitTunnelSection;
    private Entry SplitTunnelEntry;
    private Label SplitTunnelStatus;
    private BoxView PerAppSplitTunnelDivider;
    private Grid PerAppSplitTunnelRow;
    private Label ExcludedAppsSummaryLabel;
    private BoxView BatteryOptimizationDivider;
    private Grid BatteryOptimizationRow;

    public SettingsPage()
    {
        // The nav bar is hidden because the page draws its own header with a back button.
        Shell.SetNavBarIsVisible(this, false);
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        var backButton = new Button
        {
            Text = "← Back",
            Margin = new Thickness(0, 0, 10, 0)
        };
        SetResource(backButton, VisualElement.StyleProperty, "TextButton");
        backButton.Clicked += OnBackClicked;
        Grid.SetColumn(backButton, 0);

        var titleLabel = new Label
        {
            Text = "Settings",
            CharacterSpacing = 1.2,
            VerticalOptions = LayoutOptions.Center
        };
        SetResource(titleLabel, VisualElement.StyleProperty, "Caption");
        titleLabel.CharacterSpacing = 1.2;
        Grid.SetColumn(titleLabel, 1);

        var header = new Grid
        {
            Padding = new Thickness(24, 20, 24, 4),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            Children = { backButton, titleLabel }
        };
        SetResource(header, VisualElement.BackgroundColorProperty, "Bg");
        Grid.SetRow(header, 0);

        AutoConnectSwitch = CreateSwitch(OnAutoConnectToggled);
        UnsafeNetworkAlertsSwitch = CreateSwitch(OnUnsafeNetworkAlertsToggled);
        LaunchAtStartupSwitch = CreateSwitch(OnLaunchAtStartupToggled);
        TrustedNetworksSummaryLabel = CreateCaptionLabel("Auto-connect skips these Wi-Fi networks, e.g. home or work.");
        ScheduleSwitch = CreateSwitch(OnScheduleToggled);

        ScheduleConnectTimePicker = new TimePicker { Time = new TimeSpan(9, 0, 0) };
        ScheduleConnectTimePicker.PropertyChanged += OnScheduleTimePropertyChanged;
        var connectColumn = new VerticalStackLayout
        {
            Spacing = 2,
            Children = { CreateSmallCaptionLabel("CONNECT AT"), ScheduleConnectTimePicker }
        };
        Grid.SetRow(connectColumn, 0);
        Grid.SetColumn(connectColumn, 0);

        ScheduleDisconnectTimePicker = new TimePicker { Time = new TimeSpan(17, 0, 0) };
        ScheduleDisconnectTimePicker.PropertyChanged += OnScheduleTimePropertyChanged;
        var disconnectColumn = new VerticalStackLayout
        {
            Spacing = 2,
            Children = { CreateSmallCaptionLabel("DISCONNECT AT"), ScheduleDisconnectTimePicker }
        };
        Grid.SetRow(disconnectColumn, 0);
        Grid.SetColumn(disconnectColumn, 1);

        ScheduleDaysRow = new HorizontalStackLayout { Spacing = 6 };
        var daysColumn = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { CreateSmallCaptionLabel("ON THESE DAYS (NONE SELECTED = EVERY DAY)"), ScheduleDaysRow }
        };
        Grid.SetRow(daysColumn, 1);
        Grid.SetColumnSpan(daysColumn, 2);

        ScheduleDetailGrid = new Grid
        {
            IsVisible = false,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 14,
            Children = { connectColumn, disconnectColumn, daysColumn }
        };

        AdBlockDivider = CreateDivider(false);
        AdBlockSwitch = CreateSwitch(OnAdBlockToggled);
        AdBlockRow = CreateSettingRow(
            "Ad, tracker & malware blocking",
            CreateCaptionLabel("Filters ads, trackers, and known malware/phishing domains at the DNS level while connected. A paid-plan perk - turn it off here if a site needs it disabled."),
            AdBlockSwitch,
            false);

        ObfuscatedModeSwitch = CreateSwitch(OnObfuscatedModeToggled);
        KillSwitchSwitch = CreateSwitch(OnKillSwitchToggled);

        MinimizeToTrayDivider = CreateDivider(false);
        MinimizeToTraySwitch = CreateSwitch(OnMinimizeToTrayToggled);
        MinimizeToTrayRow = CreateSettingRow(
            "Minimize to tray when closed",
            CreateCaptionLabel("The X button hides NorvaDex to the system tray instead of exiting - your connection stays up in the background. Reopen it from the tray icon, or the taskbar/Start Menu shortcut."),
            MinimizeToTraySwitch,
            false);

        AlwaysStartMinimizedDivider = CreateDivider(false);
        AlwaysStartMinimizedSwitch = CreateSwitch(OnAlwaysStartMinimizedToggled);
        AlwaysStartMinimizedRow = CreateSettingRow(
            "Always start minimized",
            CreateCaptionLabel("Every launch goes straight to the tray, including a manual double-click - not just the automatic one from \"Launch automatically at startup\"."),
            AlwaysStartMinimizedSwitch,
            false);

        CidrSplitTunnelDivider = CreateDivider();
        SplitTunnelEntry = new Entry { Placeholder = "192.168.1.0/24, 10.0.0.0/8" };
        Grid.SetColumn(SplitTunnelEntry, 0);
        var saveSplitTunnelButton = CreateRowButton("Save", OnSaveSplitTunnelClicked);
        saveSplitTunnelButton.VerticalOptions = LayoutOptions.Center;
        Grid.SetColumn(saveSplitTunnelButton, 1);
        var splitTunnelInputRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { SplitTunnelEntry, saveSplitTunnelButton }
        };
        SplitTunnelStatus = new Label { FontSize = 12.5, IsVisible = false };
        CidrSplitTunnelSection = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                CreateTitleLabel("Split tunnel exclusions"),
                CreateCaptionLabel("Comma-separated IP ranges (CIDR) that should bypass the VPN entirely, e.g. 192.168.1.0/24,10.0.0.0/8. Takes effect on your next connect."),
                splitTunnelInputRow,
                SplitTunnelStatus
            }
        };

        PerAppSplitTunnelDivider = CreateDivider(false);
        ExcludedAppsSummaryLabel = CreateCaptionLabel("Choose apps that should bypass the VPN entirely.");
        PerAppSplitTunnelRow = CreateSettingRow(
            "Excluded apps",
            ExcludedAppsSummaryLabel,
            CreateRowButton("Choose apps", OnChooseExcludedAppsClicked),
            false);

        BatteryOptimizationDivider = CreateDivider(false);
        BatteryOptimizationRow = CreateSettingRow(
            "Keep running in the background",
            CreateCaptionLabel("If the app disappears from your recent apps or the VPN drops when minimized, your phone's battery saver is likely killing it. This asks Android to stop doing that for NorvaDex."),
            CreateRowButton("Allow", OnAllowBackgroundClicked),
            false);

        var settingsStack = new VerticalStackLayout { Spacing = 16 };
        settingsStack.Children.Add(CreateSettingRow(
            "Auto-connect on launch",
            CreateCaptionLabel("Reconnects to the last server you used as soon as the app opens."),
            AutoConnectSwitch));
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Warn me about unsafe Wi-Fi networks",
            CreateCaptionLabel("Runs in the background and notifies you when you join an open or outdated-encryption network, with a one-tap Connect."),
            UnsafeNetworkAlertsSwitch));
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Launch automatically at startup",
            CreateCaptionLabel("Keeps the unsafe Wi-Fi watchdog running even if you never open the app yourself."),
            LaunchAtStartupSwitch));
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Trusted networks",
            TrustedNetworksSummaryLabel,
            CreateRowButton("Manage", OnManageTrustedNetworksClicked)));
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Devices",
            CreateCaptionLabel("See every device signed in with your account, and remove any you don't recognize."),
            CreateRowButton("Manage", OnManageDevicesClicked)));
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Scheduled connect/disconnect",
            CreateCaptionLabel("Automatically connects/disconnects at set times while the app is running (including minimized to tray on Windows)."),
            ScheduleSwitch));
        settingsStack.Children.Add(ScheduleDetailGrid);
        settingsStack.Children.Add(AdBlockDivider);
        settingsStack.Children.Add(AdBlockRow);
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Obfuscated mode",
            CreateCaptionLabel("Disguises your VPN traffic as ordinary HTTPS, for networks or countries that block VPNs specifically. Slower - leave off unless you need it."),
            ObfuscatedModeSwitch));
        settingsStack.Children.Add(CreateDivider());
        settingsStack.Children.Add(CreateSettingRow(
            "Kill switch",
            CreateCaptionLabel("Blocks all internet traffic if the VPN tunnel unexpectedly drops, instead of falling back to your normal connection."),
            KillSwitchSwitch));
        settingsStack.Children.Add(MinimizeToTrayDivider);
        settingsStack.Children.Add(MinimizeToTrayRow);
        settingsStack.Children.Add(AlwaysStartMinimizedDivider);
        settingsStack.Children.Add(AlwaysStartMinimizedRow);
        settingsStack.Children.Add(CidrSplitTunnelDivider);
        settingsStack.Children.Add(CidrSplitTunnelSection);
        settingsStack.Children.Add(PerAppSplitTunnelDivider);
        settingsStack.Children.Add(PerAppSplitTunnelRow);
        settingsStack.Children.Add(BatteryOptimizationDivider);
        settingsStack.Children.Add(BatteryOptimizationRow);

        var scrollView = new ScrollView
        {
            Content = new Grid
            {
                Children =
                {
                    new VerticalStackLayout
                    {
                        Padding = new Thickness(24, 4, 24, 32),
                        Spacing = 16,
                        MaximumWidthRequest = 720,
                        HorizontalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Frame
                            {
                                Padding = new Thickness(18, 16),
                                Content = settingsStack
                            }
                        }
                    }
                }
            }
        };
        Grid.SetRow(scrollView, 1);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Padding = new Thickness(0),
            Children = { header, scrollView }
        };
        SetResource(root, VisualElement.BackgroundColorProperty, "Bg");

        Content = root;
    }

    private static void SetResource(BindableObject target, BindableProperty property, string key)
    {
        // If the key is absent or there is no current Application, the property keeps its default.
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true)
        {
            target.SetValue(property, value);
        }
    }

    private static Label CreateTitleLabel(string text) => new Label
    {
        Text = text,
        FontFamily = "OpenSansSemibold",
        FontAttributes = FontAttributes.Bold,
        FontSize = 15
    };

    private static Label CreateCaptionLabel(string text)
    {
        var label = new Label { Text = text };
        SetResource(label, VisualElement.StyleProperty, "Caption");
        return label;
    }

    private static Label CreateSmallCaptionLabel(string text)
    {
        var label = CreateCaptionLabel(text);
        label.CharacterSpacing = 1;
        label.FontSize = 10.5;
        return label;
    }

    /// <summary>
    /// Dividers made with isVisible false belong to optional rows, and OnAppearing switches them
    /// on.
    /// </summary>
    private static BoxView CreateDivider(bool isVisible = true)
    {
        var divider = new BoxView { HeightRequest = 1 };
        SetResource(divider, BoxView.ColorProperty, "BgRaise");
        divider.IsVisible = isVisible;
        return divider;
    }

    private static Switch CreateSwitch(EventHandler<ToggledEventArgs> toggled)
    {
        var toggle = new Switch();
        toggle.Toggled += toggled;
        return toggle;
    }

    private static Button CreateRowButton(string text, EventHandler clicked)
    {
        var button = new Button { Text = text };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Builds a two-column row: title and caption fill the first column, and the switch or button
    /// sits in an auto-width column on the right.
    /// </summary>
    private static Grid CreateSettingRow(string title, Label caption, View accessory, bool isVisible = true)
    {
        var text = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { CreateTitleLabel(title), caption }
        };
        Grid.SetColumn(text, 0);
        accessory.VerticalOptions = LayoutOptions.Center;
        Grid.SetColumn(accessory, 1);
        return new Grid
        {
            IsVisible = isVisible,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Children = { text, accessory }
        };
    }

    /// <summary>
    /// ".." pops back to the previous Shell page.
    /// </summary>
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private async void OnAutoConnectToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            // The view model is resolved from the app's service container on every event. If it is
            // missing, the cast throws and the catch reports it to telemetry.
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetAutoConnectOnLaunchAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnUnsafeNetworkAlertsToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetUnsafeNetworkAlertsEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnLaunchAtStartupToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetLaunchAtStartupAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnManageTrustedNetworksClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("trustednetworks");
    }

    private async void OnScheduleToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetScheduleEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private void OnScheduleTimePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property of the picker. Only a Time change should save.
        if (e.PropertyName != TimePicker.TimeProperty.PropertyName)
        {
            return;
        }
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            // The task is discarded, so this catch only sees exceptions thrown synchronously
            // before the call returns its task. Both times are always sent together, whichever
            // picker changed.
            _ = vm.SetScheduleTimesAsync(ScheduleConnectTimePicker.Time, ScheduleDisconnectTimePicker.Time);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnAdBlockToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetAdBlockingEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnObfuscatedModeToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetObfuscatedModeEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnKillSwitchToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetKillSwitchEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnMinimizeToTrayToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetMinimizeToTrayEnabledAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnAlwaysStartMinimizedToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.SetAlwaysStartMinimizedAsync(e.Value);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnManageDevicesClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("devices");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            AutoConnectSwitch.IsToggled = vm.AutoConnectOnLaunch;
            UnsafeNetworkAlertsSwitch.IsToggled = vm.UnsafeNetworkAlertsEnabled;
            LaunchAtStartupSwitch.IsToggled = vm.LaunchAtStartupEnabled;
            // A count of 0 gets its own wording instead of "0 trusted network(s)".
            TrustedNetworksSummaryLabel.Text = vm.TrustedNetworkCount == 0
                ? "No trusted networks yet."
                : $"{vm.TrustedNetworkCount} trusted network(s) - excluded from auto-connect.";
            Telemetry.TrackEvent("settings_viewed");

            ScheduleSwitch.IsToggled = vm.ScheduleEnabled;
            // The view model stores times as minutes after midnight. For example, 540 becomes
            // 09:00 and 1020 becomes 17:00.
            var connectTime = TimeSpan.FromMinutes(vm.ScheduleConnectMinutes);
            var disconnectTime = TimeSpan.FromMinutes(vm.ScheduleDisconnectMinutes);
            ScheduleDetailGrid.IsVisible = vm.ScheduleEnabled;
            // Assigning Time raises PropertyChanged, which saves both picker times. The inequality
            // check keeps a load with unchanged times from touching the picker at all.
            if (ScheduleConnectTimePicker.Time != connectTime)
            {
                ScheduleConnectTimePicker.Time = connectTime;
            }
            if (ScheduleDisconnectTimePicker.Time != disconnectTime)
            {
                ScheduleDisconnectTimePicker.Time = disconnectTime;
            }
            for (var index = 0; index < MainViewModel.ScheduleDayOrder.Length; index++)
            {
                if (ScheduleDaysRow.Children[index] is CheckBox dayCheckBox)
                {
                    dayCheckBox.IsChecked = vm.IsScheduledForDay(MainViewModel.ScheduleDayOrder[index]);
                }
            }

            // The divider and the row share one visibility flag so a hidden row leaves no stray
            // line.
            AdBlockDivider.IsVisible = AdBlockRow.IsVisible = vm.CanUseAdBlocking;
            AdBlockSwitch.IsToggled = vm.AdBlockingEnabled;
            ObfuscatedModeSwitch.IsToggled = vm.ObfuscatedModeEnabled;
            KillSwitchSwitch.IsToggled = vm.KillSwitchEnabled;
            // The tray options only apply on desktop idioms. The switches are still loaded from
            // the view model when their rows are hidden.
            var isDesktop = DeviceInfo.Idiom == DeviceIdiom.Desktop;
            MinimizeToTrayDivider.IsVisible = MinimizeToTrayRow.IsVisible = isDesktop;
            AlwaysStartMinimizedDivider.IsVisible = AlwaysStartMinimizedRow.IsVisible = isDesktop;
            // Setting IsToggled while loading raises Toggled only when the value changes, and that
            // handler writes the same value back through the view model. So loading the page can
            // trigger setter calls.
            MinimizeToTraySwitch.IsToggled = vm.MinimizeToTrayEnabled;
            AlwaysStartMinimizedSwitch.IsToggled = vm.AlwaysStartMinimized;

            // CIDR and per-app exclusions are shown only on Android. Their text is only refreshed
            // there.
            CidrSplitTunnelDivider.IsVisible = CidrSplitTunnelSection.IsVisible = DeviceInfo.Platform == DevicePlatform.Android;
            PerAppSplitTunnelDivider.IsVisible = PerAppSplitTunnelRow.IsVisible = DeviceInfo.Platform == DevicePlatform.Android;
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                SplitTunnelEntry.Text = vm.SplitTunnelExcludedCidrs;
                SplitTunnelStatus.Text = string.Empty;
                SplitTunnelStatus.IsVisible = false;
                var excludedCount = vm.ExcludedAppPackages.Count;
                ExcludedAppsSummaryLabel.Text = excludedCount == 0
                    ? "No apps excluded."
                    : $"{excludedCount} app(s) bypass the VPN.";
            }

            // The version check runs before the native call, so the P/Invoke is only reached on
            // Android 23 or later. On any other platform androidApi stays 0 and the battery row
            // stays hidden.
            var androidApi = OperatingSystem.IsAndroidVersionAtLeast(23) ? GetAndroidSdkInt() : 0;
            // The row is shown only when the native call returns 0, meaning the app is not yet
            // exempt from battery optimisation.
            var needsBatteryExemption = androidApi >= 23 && GetIsIgnoringBatteryOptimizations() == 0;
            BatteryOptimizationDivider.IsVisible = BatteryOptimizationRow.IsVisible = needsBatteryExemption;
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private void OnScheduleDayToggled(object? sender, CheckedChangedEventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            var selectedDays = new List<string>();
            foreach (var child in ScheduleDaysRow.Children)
            {
                if (child is CheckBox checkBox && checkBox.IsChecked && checkBox.BindingContext is string day)
                {
                    selectedDays.Add(day);
                }
            }
            // The day strings come from each checked box's BindingContext. An empty list means no
            // day is selected, which the schedule caption describes as every day.
            _ = vm.SetScheduleDaysAsync(selectedDays);
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnSaveSplitTunnelClicked(object? sender, EventArgs e)
    {
        try
        {
            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            // An accepted count of 0 with no parse error means the entry was cleared.
            var (accepted, parseError) = await vm.SaveSplitTunnelExcludedCidrsAsync(SplitTunnelEntry.Text);
            SplitTunnelStatus.IsVisible = true;
            // A parse error takes priority over the count. The status stays visible until the next
            // OnAppearing hides it.
            if (parseError is not null)
            {
                SplitTunnelStatus.TextColor = Colors.Red;
                SplitTunnelStatus.Text = parseError;
            }
            else
            {
                SplitTunnelStatus.TextColor = Colors.Gray;
                SplitTunnelStatus.Text = accepted == 0
                    ? "Cleared - no IPs excluded."
                    : $"Saved {accepted} CIDR(s). Applies on next connect.";
            }
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }

    private async void OnChooseExcludedAppsClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("splittunnelapps");
    }

    /// <summary>
    /// Both native entry points return an int. The battery check treats 0 as not yet exempt.
    /// </summary>
    [DllImport("NorvaDex.Platforms.Android", EntryPoint = "NorvaDexAndroidAppControl_getSdkInt")]
    private static extern int GetAndroidSdkInt();

    [DllImport("NorvaDex.Platforms.Android", EntryPoint = "NorvaDexAndroidAppControl_getIsIgnoringBatteryOptimizations")]
    private static extern int GetIsIgnoringBatteryOptimizations();

    private async void OnAllowBackgroundClicked(object? sender, EventArgs e)
    {
        try
        {
            // Below API 21 the click does nothing and the view model is never asked.
            if (!OperatingSystem.IsAndroidVersionAtLeast(21))
            {
                return;
            }

            var vm = (MainViewModel)IPlatformApplication.Current!.Services.GetService(typeof(MainViewModel))!;
            await vm.RequestIgnoreBatteryOptimizationsAsync();
            // This runs OnAppearing again so the battery row hides once the exemption has been
            // granted. The switches are also reloaded from the view model.
            OnAppearing();
        }
        catch (Exception ex)
        {
            Telemetry.TrackError(ex);
        }
    }
}
