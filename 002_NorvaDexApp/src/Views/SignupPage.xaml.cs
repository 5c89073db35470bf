/*
 * Runs the sign-up screen: the handler checks the terms box, sends the form fields to the API
 * client, saves the returned token and email, then makes the app shell the main page. The spinner
 * and disabled button mark a request in progress and are reset on every exit path. Other handlers
 * toggle password visibility and open the terms and privacy pages externally.
 */
using Microsoft.Extensions.DependencyInjection;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class SignupPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly SecureStore _secureStore;

    public SignupPage(ApiClient api, SecureStore secureStore)
    {
        InitializeComponent();
        _api = api;
        _secureStore = secureStore;
    }

    async void OnSignupClicked(object sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        Spinner.IsRunning = true;
        Spinner.IsVisible = true;
        SignupButton.IsEnabled = false;

        // This check runs after the busy state is set and returns before the try, so it must reset
        // the spinner and button itself.
        if (!AcceptTermsCheckBox.IsChecked)
        {
            ErrorLabel.Text = "You must agree to the Terms of Service and Privacy Policy to create an account.";
            ErrorLabel.IsVisible = true;
            Spinner.IsRunning = false;
            Spinner.IsVisible = false;
            SignupButton.IsEnabled = true;
            return;
        }

        try
        {
            // Missing text becomes an empty string, but a missing referral code stays null.
            var auth = await _api.SignupAsync(
                EmailEntry.Text?.Trim() ?? "",
                PasswordEntry.Text ?? "",
                FirstNameEntry.Text?.Trim() ?? "",
                LastNameEntry.Text?.Trim() ?? "",
                AcceptTermsCheckBox.IsChecked,
                ReferralCodeEntry.Text?.Trim(),
                StartFreeTrialCheckBox.IsChecked);

            // If either save throws, the catch shows the message and the page is not replaced.
            await _secureStore.SetTokenAsync(auth.Token);
            await _secureStore.SetEmailAsync(auth.Email);

            // Go straight to the app.
            Application.Current!.MainPage = App.Services.GetRequiredService<AppShell>();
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
            SignupButton.IsEnabled = true;
        }
    }

    void OnTogglePasswordClicked(object sender, EventArgs e)
    {
        // The button names the next action, so it reads "Show" while the password is masked.
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        PasswordToggleButton.Text = PasswordEntry.IsPassword ? "Show" : "Hide";
    }

    async void OnReadTermsTapped(object sender, TappedEventArgs e)
    {
        await Launcher.Default.OpenAsync(new Uri("https://vpn.example/terms.html"));
    }

    async void OnReadPrivacyTapped(object sender, TappedEventArgs e)
    {
        await Launcher.Default.OpenAsync(new Uri("https://vpn.example/privacy.html"));
    }
}
