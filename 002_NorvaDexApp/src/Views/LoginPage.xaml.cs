/*
 * Drives the sign-in screen. On appearing, it checks for a stored token and validates it with the
 * API, then replaces the main page with the app shell if the token is still valid or the server
 * can't be reached; an unauthorized response clears the session instead. Otherwise it loads
 * optional ad banners without waiting and offers an update once per page instance. A login that
 * needs a second factor keeps a pending token and method in fields, and the page swaps to the
 * code-entry frame whose verify and resend handlers depend on them. Both login paths end in
 * CompleteLoginAsync, which stores the session before leaving the page.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class LoginPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SecureStore _secureStore;
    private readonly UpdateChecker _updateChecker;
    /// <summary>
    /// Set only when a login result requires a second factor and cleared by going back; the verify
    /// and resend handlers do nothing while it is null.
    /// </summary>
    private string? _pendingToken;
    private string? _twoFactorMethod;
    /// <summary>
    /// OnAppearing runs again whenever the page reappears, for example after returning from
    /// UpdatingPage, so this flag limits the update prompt to once per page instance.
    /// </summary>
    private bool _didCheckForUpdate;
    /// <summary>
    /// Set only after both slots were added, so a disabled config or a failed request lets a later
    /// appearance try again.
    /// </summary>
    private bool _didLoadAdBanner;

    public LoginPage(ApiClient api, SecureStore secureStore, UpdateChecker updateChecker)
    {
        InitializeComponent();
        _api = api;
        _secureStore = secureStore;
        _updateChecker = updateChecker;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (!string.IsNullOrEmpty(await _secureStore.GetTokenAsync()))
        {
            try
            {
                await _api.GetMeAsync();
                // Still logged in – skip the login screen entirely.
                Application.Current!.MainPage = App.Services.GetRequiredService<AppShell>();
                return;
            }
            catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 discards the stored session, and execution then falls through to show
                // the login form; any other failure is handled by the next catch.
                _secureStore.ClearSession();
            }
            catch
            {
                // Server unreachable etc. – keep the stored session and open the app anyway.
                Application.Current!.MainPage = App.Services.GetRequiredService<AppShell>();
                return;
            }
        }

        // Not awaited, so banners load alongside the update check; LoadAdBannerAsync catches its
        // own exceptions, so the discarded task cannot surface an error.
        _ = LoadAdBannerAsync();

        if (!_didCheckForUpdate)
        {
            // The flag is set before awaiting, so an appearance that happens while the prompt is
            // open does not start a second check.
            _didCheckForUpdate = true;
            await CheckForUpdateAsync();
        }
    }

    private async Task CheckForUpdateAsync()
    {
        UpdateInfo? update = await _updateChecker.CheckAsync();
        if (update is null)
            return;

        bool wantsUpdate = await DisplayAlert(
            "Update available",
            $"NorvaDex {update.Version} is available (you have {AppVersion.Display}). Update now?",
            "Update",
            "Later");
        if (!wantsUpdate)
            return;

        await Navigation.PushAsync(new UpdatingPage(_updateChecker, update));
    }

    private async Task LoadAdBannerAsync()
    {
        if (_didLoadAdBanner)
            return;

        try
        {
            AdsConfigResponse adsConfig = await _api.GetAdsConfigAsync();
            if (!adsConfig.Enabled)
                return;

            // Both slots use the same helper, each with its own unit id from the config, for the
            // top and bottom containers.
            ServersPage.AddBannerSlot(AdContainerTop, adsConfig.AdMobLoginBannerUnitId);
            ServersPage.AddBannerSlot(AdContainerBottom, adsConfig.AdMobLoginBannerUnitId2);
            _didLoadAdBanner = true;
        }
        catch
        {
            // Silent - the login screen should never fail because of an ad.
        }
    }

    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        Spinner.IsRunning = true;
        Spinner.IsVisible = true;
        LoginButton.IsEnabled = false;

        try
        {
            var email = EmailEntry.Text?.Trim() ?? "";
            // The trusted-device token is looked up by the trimmed email, so a device remembered
            // for one account is not sent with another account's login.
            string? trustedDeviceToken = await _secureStore.GetTrustedDeviceTokenAsync(email);
            LoginResult result = await _api.LoginAsync(email, PasswordEntry.Text ?? "", trustedDeviceToken);

            if (result.RequiresTwoFactor)
            {
                _pendingToken = result.PendingToken;
                _twoFactorMethod = result.TwoFactorMethod;
                ShowTwoFactorStep();
                return;
            }

            await CompleteLoginAsync(result.ToAuthResponse());
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            Spinner.IsRunning = false;
            Spinner.IsVisible = false;
            LoginButton.IsEnabled = true;
        }
    }

    private void ShowTwoFactorStep()
    {
        // Any method other than "Email", including null, gets the authenticator-app wording, and
        // the resend button appears only for email codes.
        TwoFactorLabel.Text = _twoFactorMethod == "Email"
            ? "Enter the code we just emailed you"
            : "Enter the code from your authenticator app";
        ResendButton.IsVisible = _twoFactorMethod == "Email";
        TwoFactorErrorLabel.IsVisible = false;
        TwoFactorCodeEntry.Text = string.Empty;
        // Cleared each time the step is shown, so a code or checkbox value from an earlier attempt
        // does not carry over.
        RememberDeviceCheckBox.IsChecked = false;

        LoginFrame.IsVisible = false;
        GoToSignupButton.IsVisible = false;
        TwoFactorFrame.IsVisible = true;

        TwoFactorCodeEntry.Focus();
    }

    private async void OnVerifyTwoFactorClicked(object? sender, EventArgs e)
    {
        if (_pendingToken is null)
            return;

        TwoFactorErrorLabel.IsVisible = false;
        TwoFactorSpinner.IsRunning = true;
        TwoFactorSpinner.IsVisible = true;
        VerifyButton.IsEnabled = false;

        try
        {
            AuthResponse auth = await _api.VerifyTwoFactorAsync(
                _pendingToken,
                TwoFactorCodeEntry.Text?.Trim() ?? "",
                RememberDeviceCheckBox.IsChecked);

            // Saved only when the response carries a token, keyed by the email the server
            // returned, so the next LoginAsync for that email can send it.
            if (auth.TrustedDeviceToken is not null)
                await _secureStore.SetTrustedDeviceTokenAsync(auth.Email, auth.TrustedDeviceToken);

            await CompleteLoginAsync(auth);
        }
        catch (Exception ex)
        {
            TwoFactorErrorLabel.Text = ex.Message;
            TwoFactorErrorLabel.IsVisible = true;
        }
        finally
        {
            TwoFactorSpinner.IsRunning = false;
            TwoFactorSpinner.IsVisible = false;
            VerifyButton.IsEnabled = true;
        }
    }

    private async void OnResendCodeClicked(object? sender, EventArgs e)
    {
        if (_pendingToken is null)
            return;

        TwoFactorErrorLabel.IsVisible = false;
        ResendButton.IsEnabled = false;
        ResendButton.Text = "Sending…";

        try
        {
            await _api.ResendTwoFactorCodeAsync(_pendingToken);
            ResendButton.Text = "Sent!";
        }
        catch (Exception ex)
        {
            TwoFactorErrorLabel.Text = ex.Message;
            TwoFactorErrorLabel.IsVisible = true;
            ResendButton.Text = "Resend code";
            ResendButton.IsEnabled = true;
            return;
        }

        // Prevent spamming while still letting the user resend if the first one never arrived.
        await Task.Delay(15_000);
        ResendButton.Text = "Resend code";
        ResendButton.IsEnabled = true;
    }

    private void OnBackToLoginClicked(object? sender, EventArgs e)
    {
        // With both fields null, verify and resend return early until a new login asks for a
        // second factor again.
        _pendingToken = null;
        _twoFactorMethod = null;

        TwoFactorFrame.IsVisible = false;
        LoginFrame.IsVisible = true;
        GoToSignupButton.IsVisible = true;
    }

    private async Task CompleteLoginAsync(AuthResponse auth)
    {
        // The token and email are stored before the shell replaces this page, so the stored-token
        // check in OnAppearing can find them the next time the page appears.
        await _secureStore.SetTokenAsync(auth.Token);
        await _secureStore.SetEmailAsync(auth.Email);

        Application.Current!.MainPage = App.Services.GetRequiredService<AppShell>();
    }

    private async void OnGoToSignupClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(App.Services.GetRequiredService<SignupPage>());
    }

    private void OnEmailEntryCompleted(object? sender, EventArgs e)
    {
        PasswordEntry.Focus();
    }

    private void OnPasswordEntryCompleted(object? sender, EventArgs e)
    {
        // Pressing return in the password field runs the same handler as the login button,
        // including its spinner and error display.
        OnLoginClicked(sender, e);
    }

    private void OnTogglePasswordClicked(object? sender, EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        // The button text names the action it will perform: "Show" while the password is masked,
        // "Hide" while it is visible.
        PasswordToggleButton.Text = PasswordEntry.IsPassword ? "Show" : "Hide";
    }
}
