/*
 * Builds the whole settings page in code: a header row with a back button and title, then a
 * scrolling, width-capped card that stacks setting rows separated by dividers. Each row comes from
 * small factory helpers that attach the given toggle or click handler and apply named styles from
 * the application resources. Controls that other members of this partial class must reach later
 * are kept in fields. Several rows, their dividers and the schedule detail grid start hidden.
 */
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// InitializeComponent assigns every one of these fields, so they stay null until it has run.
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

    /// <summary>
    /// The order of the settingsStack.Children.Add calls is the on-screen order, and each hidden
    /// divider is added just before the row it separates.
    /// </summary>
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
        // If there is no current Application or the key is absent, nothing is set and the property
        // keeps its default, with no exception.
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
        // These values are set locally on the label, so they take precedence over the matching
        // setters in the "Caption" style.
        var label = CreateCaptionLabel(text);
        label.CharacterSpacing = 1;
        label.FontSize = 10.5;
        return label;
    }

    /// <summary>
    /// Visible unless told otherwise; callers pass false for dividers that belong to rows which
    /// also start hidden.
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
    /// The star column gives the title and caption all leftover width, while the auto column fits
    /// the accessory. The accessory's VerticalOptions and column are overwritten here.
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
}
