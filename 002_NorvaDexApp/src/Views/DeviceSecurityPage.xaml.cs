/*
 * Shows a device-security screen that first asks the server whether the user is eligible, then
 * fills in Android checks for screen lock, app permissions, an on-demand app scan and theft
 * alerts. LoadAsync runs on every appearance and decides between the upsell frame and the content,
 * then calls the refresh methods in turn. Theft-alert switches are read from and written to the
 * secure store, and two of them depend on this app being an active device administrator. The
 * privacy advisor result is cached so the count buttons and the app lists they open agree.
 */
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class DeviceSecurityPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Resolved from the app's service container, so it can be null. Every theft-alert method
    /// returns early in that case.
    /// </summary>
    private readonly SecureStore? _secureStore = IPlatformApplication.Current?.Services.GetService<SecureStore>();
    /// <summary>
    /// Null until RefreshPrivacyAdvisor first runs. ShowAppListAsync treats a null list the same as
    /// an empty one.
    /// </summary>
    private NorvaDex.App.Platforms.Android.PrivacyAdvisorResult? _privacyAdvisor;

    public DeviceSecurityPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        RealTimeProtectionRow.IsVisible = false;
        WindowsTheftAlertsFrame.IsVisible = false;
    }

    /// <summary>
    /// Reloading on each appearance means that, on return from system settings or the admin screen,
    /// the page shows the new lock and admin state.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Any exception from the status call or from a refresh step lands in the catch, which
        // shows the upsell instead of partial content.
        try
        {
            var status = await _api.GetDeviceSecurityStatusAsync();
            if (!status.Eligible)
            {
                UpsellFrame.IsVisible = true;
                ContentStack.IsVisible = false;
                return;
            }

            UpsellFrame.IsVisible = false;
            ContentStack.IsVisible = true;
            // These steps run only after eligibility is confirmed. The async theft-alert refresh
            // goes last.
            RefreshScreenLockStatus();
            RefreshPrivacyAdvisor();
            RefreshScanSummary(false);
            await RefreshTheftAlertsAsync();
        }
        catch
        {
            UpsellFrame.IsVisible = true;
            ContentStack.IsVisible = false;
        }
    }

    private void RefreshScreenLockStatus()
    {
        var locked = NorvaDex.App.Platforms.Android.DeviceSecurityService.IsScreenLockSet();
        ScreenLockStatusLabel.Text = locked
            ? "Your device is protected by a screen lock."
            : "No screen lock is set - anyone who picks up this device can use it.";
        // The "Green" and "Rust" keys must exist in the application resources, or this lookup
        // fails.
        ScreenLockStatusLabel.TextColor = (Color)Application.Current!.Resources[locked ? "Green" : "Rust"];
        FixScreenLockButton.IsVisible = !locked;
    }

    private async void OnFixScreenLockClicked(object? sender, EventArgs e)
    {
        // NewTask is needed because the activity is started from the application context rather
        // than from an Activity.
        Android.App.Application.Context.StartActivity(new Android.Content.Intent(Android.Provider.Settings.ActionSecuritySettings).AddFlags(Android.Content.ActivityFlags.NewTask));
        await Task.CompletedTask;
    }

    private void RefreshPrivacyAdvisor()
    {
        var result = NorvaDex.App.Platforms.Android.DeviceSecurityService.GetPrivacyAdvisor();
        _privacyAdvisor = result;
        // For example, three location apps give the label "3 apps ›".
        LocationCountButton.Text = $"{result.LocationApps.Count} apps ›";
        CameraCountButton.Text = $"{result.CameraApps.Count} apps ›";
        MicrophoneCountButton.Text = $"{result.MicrophoneApps.Count} apps ›";
    }

    private async void OnLocationAppsClicked(object? sender, EventArgs e) => await ShowAppListAsync("Location access", _privacyAdvisor?.LocationApps);
    private async void OnCameraAppsClicked(object? sender, EventArgs e) => await ShowAppListAsync("Camera access", _privacyAdvisor?.CameraApps);
    private async void OnMicrophoneAppsClicked(object? sender, EventArgs e) => await ShowAppListAsync("Microphone access", _privacyAdvisor?.MicrophoneApps);

    private async Task ShowAppListAsync(string title, List<NorvaDex.App.Platforms.Android.PrivacyAdvisorEntry>? apps)
    {
        // This also covers a tap that arrives before the advisor result is cached.
        if (apps is null || apps.Count == 0)
        {
            await DisplayAlert(title, "No apps currently have this access.", "OK");
            return;
        }

        // Lists one app label per line in the alert body.
        var labels = string.Join("\n", apps.Select(a => a.AppLabel));
        await DisplayAlert(title, labels, "OK");
    }

    /// <summary>
    /// Builds the component for the theft-protection admin receiver. The admin check, activation
    /// and removal all use it.
    /// </summary>
    private static Android.Content.ComponentName AdminComponent =>
        new(Android.App.Application.Context, Java.Lang.Class.FromType(typeof(NorvaDex.App.Platforms.Android.TheftProtectionDeviceAdminReceiver)));

    /// <summary>
    /// The as-cast yields null if the service is unavailable. Callers use ?. for that case.
    /// </summary>
    private static Android.App.Admin.DevicePolicyManager? DevicePolicyManager =>
        Android.App.Application.Context.GetSystemService(Android.Content.Context.DevicePolicyService) as Android.App.Admin.DevicePolicyManager;

    private async Task RefreshTheftAlertsAsync()
    {
        if (_secureStore is null) return;

        // Assigning IsToggled raises Toggled when the value changes. Loading a stored true value
        // therefore also runs the matching handler, which writes it back.
        SimRemovedSwitch.IsToggled = await _secureStore.GetTheftAlertSimRemovedEnabledAsync();
        DeviceShutdownSwitch.IsToggled = await _secureStore.GetTheftAlertDeviceShutdownEnabledAsync();

        // Counts as inactive when the policy manager is unavailable. Only one of the two admin
        // panels is shown.
        var adminActive = DevicePolicyManager?.IsAdminActive(AdminComponent) ?? false;
        DeviceAdminNotActivePanel.IsVisible = !adminActive;
        DeviceAdminActivePanel.IsVisible = adminActive;
        // The failed-unlock and uninstall switches are loaded only when admin is active, because
        // their panel is hidden otherwise.
        if (adminActive)
        {
            FailedUnlockSwitch.IsToggled = await _secureStore.GetTheftAlertFailedUnlockEnabledAsync();
            UninstallProtectionSwitch.IsToggled = await _secureStore.GetTheftAlertUninstallProtectionEnabledAsync();
        }
    }

    private async void OnAirplaneModeToggled(object? sender, ToggledEventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void OnFailedSignInToggled(object? sender, ToggledEventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void OnWindowsDeviceShutdownToggled(object? sender, ToggledEventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void OnSimRemovedToggled(object? sender, ToggledEventArgs e)
    {
        if (_secureStore is null) return;

        // Phone permission is requested only when enabling. The setting is saved whatever the
        // permission result.
        if (e.Value) await Permissions.RequestAsync<Permissions.Phone>();
        await _secureStore.SetTheftAlertSimRemovedEnabledAsync(e.Value);
    }

    private async void OnDeviceShutdownToggled(object? sender, ToggledEventArgs e)
    {
        if (_secureStore is null) return;

        await _secureStore.SetTheftAlertDeviceShutdownEnabledAsync(e.Value);
        // The watchdog is started or stopped only after the new value is stored.
        if (e.Value) MainActivity.StartDeviceShutdownWatchdog(); else MainActivity.StopDeviceShutdownWatchdog();
    }

    private async void OnFailedUnlockToggled(object? sender, ToggledEventArgs e)
    {
        if (_secureStore is null) return;

        await _secureStore.SetTheftAlertFailedUnlockEnabledAsync(e.Value);
    }

    private async void OnUninstallProtectionToggled(object? sender, ToggledEventArgs e)
    {
        if (_secureStore is null) return;

        await _secureStore.SetTheftAlertUninstallProtectionEnabledAsync(e.Value);
    }

    private async void OnActivateDeviceAdminClicked(object? sender, EventArgs e)
    {
        // Opens the system screen that asks the user to grant device-admin rights to the receiver,
        // with the explanation shown there. MainActivity launches the intent.
        var intent = new Android.Content.Intent(Android.App.Admin.DevicePolicyManager.ActionAddDeviceAdmin);
        intent.PutExtra(Android.App.Admin.DevicePolicyManager.ExtraDeviceAdmin, (Android.OS.IParcelable)AdminComponent);
        intent.PutExtra(Android.App.Admin.DevicePolicyManager.ExtraAddExplanation, "Lets NorvaDex detect if someone tries to uninstall it or repeatedly fails to unlock this device.");
        MainActivity.RequestDeviceAdminActivation(intent);
        await Task.CompletedTask;
    }

    private async void OnDeactivateDeviceAdminClicked(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlert("Deactivate device protection?",
            "This turns off failed-unlock and uninstall-attempt detection, and sends one final alert email.",
            "Deactivate", "Cancel");
        if (!confirm) return;

        // After removal, refreshing swaps the panels back to the not-active state.
        DevicePolicyManager?.RemoveActiveAdmin(AdminComponent);
        await RefreshTheftAlertsAsync();
    }

    private void RefreshScanSummary(bool alreadyScanned)
    {
        // True leaves the current scan results untouched. False resets the section to its pre-scan
        // prompt.
        if (alreadyScanned) return;

        ScanSummaryLabel.Text = "Tap Scan now to check your installed apps.";
        ScanDescriptionLabel.Text = "";
        LastScanLabel.Text = "";
        ScanFindingsList.Children.Clear();
    }

    /// <summary>
    /// The scan runs on a worker thread so the UI stays responsive. The label updates after the
    /// await run back on the UI thread. A scan that throws is reported, and the finally block
    /// re-enables the button, so a failed scan never leaves the button disabled.
    /// </summary>
    private async void OnScanNowClicked(object? sender, EventArgs e)
    {
        ScanNowButton.IsEnabled = false;
        ScanSpinner.IsRunning = true;
        ScanSpinner.IsVisible = true;
        try
        {
            var result = await Task.Run(() => NorvaDex.App.Platforms.Android.DeviceSecurityService.ScanApps());

            // For example, 120 apps with no findings read "120 apps scanned, no risk indicators
            // found.", and 3 findings read "120 apps scanned, 3 worth a look.".
            ScanSummaryLabel.Text = result.Findings.Count == 0
                ? $"{result.AppsScanned} apps scanned, no risk indicators found."
                : $"{result.AppsScanned} apps scanned, {result.Findings.Count} worth a look.";
            ScanDescriptionLabel.Text = "Risk indicators, not confirmed malware - a real signature-based scan isn't included yet.";
            // The "t" format gives the short time in the current culture.
            LastScanLabel.Text = $"Last scan: {DateTimeOffset.Now:t}";
            // Cleared first so that repeated scans replace the earlier findings rather than
            // appending to them.
            ScanFindingsList.Children.Clear();
            foreach (var finding in result.Findings)
            {
                ScanFindingsList.Children.Add(new Label
                {
                    Text = "⚠ " + finding.AppLabel + " - " + finding.Reason,
                    FontSize = 12.5,
                    TextColor = (Color)Application.Current!.Resources["Rust"],
                    LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap
                });
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't scan your apps", ex.Message, "OK");
        }
        finally
        {
            ScanNowButton.IsEnabled = true;
            ScanSpinner.IsRunning = false;
            ScanSpinner.IsVisible = false;
        }
    }

    private async void OnRealTimeProtectionToggled(object? sender, ToggledEventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Returns to the previous page on the navigation stack.
        await Navigation.PopAsync();
    }
}
