/*
 * Blocks the app behind a modal page until the user accepts the terms. The two read buttons open
 * the documents in the system browser, and agreeing saves acceptance through the API client before
 * the page closes itself.
 */
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class TermsGatePage : ContentPage
{
    private readonly ApiClient _api;

    public TermsGatePage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    protected override bool OnBackButtonPressed() => true;   // no escape without agreeing

    private async void OnReadTermsClicked(object sender, EventArgs e)
    {
        await Launcher.Default.OpenAsync(new Uri("https://vpn-service.example/terms.html"));
    }

    private async void OnReadPrivacyClicked(object sender, EventArgs e)
    {
        await Launcher.Default.OpenAsync(new Uri("https://vpn-service.example/privacy.html"));
    }

    private async void OnAgreeClicked(object sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        // Disabling the button before the await stops repeated taps from sending a second
        // acceptance while one is in flight.
        AgreeButton.IsEnabled = false;
        AgreeButton.Text = "Saving…";
        try
        {
            await _api.AcceptTermsAsync();
            // The page closes only after the save succeeds. If AcceptTermsAsync throws, the page
            // stays open and the catch re-enables the button.
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = "Couldn't save that - " + ex.Message;
            ErrorLabel.IsVisible = true;
            AgreeButton.IsEnabled = true;
            AgreeButton.Text = "I Agree";
        }
    }
}
