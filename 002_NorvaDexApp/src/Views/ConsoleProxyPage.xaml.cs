/*
 * Shows a console proxy's connection details and lets the user generate or set a password and
 * allow their current network, all through the injected ApiClient. Status is fetched each time the
 * page appears. If the account is not eligible, or the status request throws, only the upsell
 * frame is shown. Each button handler calls one ApiClient method, writes the returned values into
 * labels, and shows any exception message in its own error label.
 */
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class ConsoleProxyPage : ContentPage
{
    private readonly ApiClient _api;

    public ConsoleProxyPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    /// <summary>
    /// Runs on every appearance, including a return from another page, so status is fetched again
    /// each time.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var status = await _api.GetConsoleProxyStatusAsync();
            if (!status.Eligible)
            {
                UpsellFrame.IsVisible = true;
                ContentStack.IsVisible = false;
                return;
            }

            UpsellFrame.IsVisible = false;
            ContentStack.IsVisible = true;
            HostLabel.Text = status.Host;
            PortLabel.Text = status.Port.ToString();
            // A null username leaves the label's current text in place.
            if (status.Username != null) UsernameLabel.Text = status.Username;
            RenderWhitelist(status.ActiveWhitelist);
        }
        catch
        {
            // A failed load is handled like ineligibility: the upsell is shown rather than an
            // error.
            UpsellFrame.IsVisible = true;
            ContentStack.IsVisible = false;
        }
    }

    private void RenderWhitelist(List<ProxyWhitelistEntry> entries)
    {
        if (entries.Count == 0)
        {
            WhitelistStatusLabel.Text = "Not activated for any network yet.";
            return;
        }
        // Only the first entry is displayed, and any later entries are ignored.
        var active = entries[0];
        // ExpiresAt is converted to local time and printed in the culture's short date and time
        // format ("g").
        WhitelistStatusLabel.Text = $"Active for {active.IpAddress} until {active.ExpiresAt.LocalDateTime:g}.";
    }

    private async void OnGenerateClicked(object sender, EventArgs e)
    {
        GenerateErrorLabel.IsVisible = false;
        GenerateButton.IsEnabled = false;
        GenerateButton.Text = "Generating…";
        try
        {
            var result = await _api.GenerateConsoleProxyCredentialAsync();
            UsernameLabel.Text = result.Username;
            PasswordLabel.Text = result.Password;
            // The warning appears with a generated password, and OnSetPasswordClicked hides it
            // again.
            PasswordWarningLabel.IsVisible = true;
        }
        catch (Exception ex)
        {
            GenerateErrorLabel.Text = ex.Message;
            GenerateErrorLabel.IsVisible = true;
        }
        finally
        {
            // Runs on success and on failure, so the button never stays disabled.
            GenerateButton.IsEnabled = true;
            GenerateButton.Text = "Generate credentials";
        }
    }

    private async void OnSetPasswordClicked(object sender, EventArgs e)
    {
        SetPasswordErrorLabel.IsVisible = false;
        // Null entry text is sent as an empty string, and this page does no checking of its own.
        var chosen = CustomPasswordEntry.Text ?? "";
        try
        {
            var result = await _api.SetConsoleProxyPasswordAsync(chosen);
            PasswordLabel.Text = result.Password;
            PasswordWarningLabel.IsVisible = false;
            // The entry is cleared only on success, so a rejected password stays in place for
            // editing.
            CustomPasswordEntry.Text = "";
        }
        catch (Exception ex)
        {
            SetPasswordErrorLabel.Text = ex.Message;
            SetPasswordErrorLabel.IsVisible = true;
        }
    }

    private async void OnActivateClicked(object sender, EventArgs e)
    {
        ActivateErrorLabel.IsVisible = false;
        ActivateButton.IsEnabled = false;
        ActivateButton.Text = "Activating…";
        try
        {
            var result = await _api.ActivateConsoleProxyWhitelistAsync();
            // Wraps the single result in a list so RenderWhitelist's first-entry display can be
            // reused.
            RenderWhitelist(new List<ProxyWhitelistEntry> { new(result.IpAddress, result.ExpiresAt) });
        }
        catch (Exception ex)
        {
            ActivateErrorLabel.Text = ex.Message;
            ActivateErrorLabel.IsVisible = true;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            ActivateButton.Text = "Activate this network";
        }
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
}
