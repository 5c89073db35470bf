/*
 * An account screen that loads and edits the user's two-factor login, data-breach check results
 * and, for family-plan owners, family members, all through one shared ApiClient. OnAppearing fills
 * the three sections, and each button handler calls the API and then either reloads its section or
 * shows the error in that section's label or an alert. The three two-factor panels are shown one
 * at a time: every handler that opens one first calls HideAllTwoFactorPanels, and a successful
 * change reloads the status.
 */
using System.Text.Json;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    /// <summary>
    /// The same client serves every handler here and is handed to the pages pushed from this one.
    /// </summary>
    private readonly ApiClient _api;

    public AccountPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // Rows are built by FamilyMemberRowTemplate, which is given this page; the pause and
        // remove handlers below read the member from the clicked button's binding context.
        FamilyMembersList.ItemTemplate = new DataTemplate(() => new FamilyMemberRowTemplate(this).CreateRow());
    }

    /// <summary>
    /// Two-factor status, breach status and the family members load one after another, each in
    /// its own try, so one failing call leaves the others shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await LoadTwoFactorStatusAsync();
        }
        catch (Exception ex)
        {
            TwoFactorStatusLabel.Text = ex.Message;
        }

        try
        {
            var breach = await _api.GetBreachStatusAsync();
            RenderBreachStatus(breach.Configured, breach.LastCheckedAt, breach.Breaches);
        }
        catch (Exception ex)
        {
            BreachSummaryLabel.Text = ex.Message;
        }

        // No try is needed here because LoadFamilyMembersAsync catches its own failures and hides
        // the section.
        await LoadFamilyMembersAsync();
    }

    /// <summary>
    /// Only a family-plan owner manages members, so the section stays hidden for everyone else
    /// and when the status can't be read.
    /// </summary>
    private async Task LoadFamilyMembersAsync()
    {
        try
        {
            var family = await _api.GetFamilyStatusAsync();
            FamilySection.IsVisible = family.IsOwner;
            if (family.IsOwner)
                FamilyMembersList.ItemsSource = family.Members.Select(m => new FamilyMemberRowViewModel(m)).ToList();
        }
        catch
        {
            FamilySection.IsVisible = false;
        }
    }

    private async void OnTogglePauseFamilyMemberClicked(object? sender, EventArgs e)
    {
        // Each row's buttons carry the row's member as their binding context.
        if (sender is not Button { BindingContext: FamilyMemberRowViewModel member }) return;
        try
        {
            if (member.IsPaused)
                await _api.UnpauseFamilyMemberAsync(member.UserId);
            else
                await _api.PauseFamilyMemberAsync(member.UserId);
            // The list is reloaded from the server instead of flipping IsPaused locally, so the
            // row shows the server's state; if the reload fails, the section is hidden rather than
            // an alert being shown.
            await LoadFamilyMembersAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't update that member", ex.Message, "OK");
        }
    }

    private async void OnRemoveFamilyMemberClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: FamilyMemberRowViewModel member }) return;
        // The two-button DisplayAlert returns true only for "Remove", so Cancel returns before any
        // API call.
        if (!await DisplayAlert("Remove member", $"Remove {member.Email} from your family plan?", "Remove", "Cancel")) return;
        try
        {
            await _api.RemoveFamilyMemberAsync(member.UserId);
            await LoadFamilyMembersAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't remove that member", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The checks run in order, and each early exit sets the label and hides the list: not
    /// configured (check button disabled), configured but never checked, checked with no breaches;
    /// only then is the list filled.
    /// </summary>
    private void RenderBreachStatus(bool configured, DateTimeOffset? lastCheckedAt, List<BreachSummary> breaches)
    {
        if (!configured)
        {
            BreachSummaryLabel.Text = "Not available yet - check back soon.";
            CheckBreachButton.IsEnabled = false;
            BreachList.IsVisible = false;
            return;
        }

        CheckBreachButton.IsEnabled = true;

        if (lastCheckedAt == null)
        {
            BreachSummaryLabel.Text = "Never checked - tap Check now.";
            BreachList.IsVisible = false;
            return;
        }

        // LocalDateTime converts the server's offset time to the device's zone before formatting,
        // so the date shown is the user's local calendar day.
        var checkedOn = lastCheckedAt.Value.LocalDateTime.ToString("MMM d, yyyy");

        if (breaches.Count == 0)
        {
            BreachSummaryLabel.Text = $"No breaches found (checked {checkedOn}).";
            BreachList.IsVisible = false;
            return;
        }

        // The plural suffix follows the count: 1 gives "Found in 1 breach", 3 gives "Found in 3
        // breaches".
        BreachSummaryLabel.Text = $"Found in {breaches.Count} breach{(breaches.Count == 1 ? "" : "es")} (checked {checkedOn}):";
        BreachList.ItemsSource = breaches.Select(b => new BreachRowViewModel(
            b.Name,
            $"{b.BreachDate} · exposed: {string.Join(", ", b.DataClasses)}")).ToList();
        BreachList.IsVisible = true;
    }

    private async void OnCheckBreachClicked(object? sender, EventArgs e)
    {
        // The button is disabled while the request runs to block repeat taps; the error paths turn
        // it back on, and on success RenderBreachStatus decides its state.
        CheckBreachButton.IsEnabled = false;
        BreachSummaryLabel.Text = "Checking…";

        try
        {
            var response = await _api.CheckBreachAsync();

            if (response.RateLimited || response.ErrorMessage != null)
            {
                // A rate-limited response that carries no message falls back to the generic text.
                BreachSummaryLabel.Text = response.ErrorMessage ?? "Couldn't check right now.";
                CheckBreachButton.IsEnabled = true;
                return;
            }

            RenderBreachStatus(response.Configured, response.LastCheckedAt, response.Breaches);
        }
        catch (Exception ex)
        {
            BreachSummaryLabel.Text = ex.Message;
            CheckBreachButton.IsEnabled = true;
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void OnOpenConsoleProxyClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new ConsoleProxyPage(_api));
    }

    private async void OnOpenDeviceSecurityClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new DeviceSecurityPage(_api));
    }

    /// <summary>
    /// The setup, email-setup and disable panels are meant to be exclusive, so anything that opens
    /// one hides all three first.
    /// </summary>
    private void HideAllTwoFactorPanels()
    {
        TotpSetupPanel.IsVisible = false;
        EmailTwoFactorSetupPanel.IsVisible = false;
        DisableTwoFactorPanel.IsVisible = false;
    }

    private async Task LoadTwoFactorStatusAsync()
    {
        var status = await _api.GetTwoFactorStatusAsync();
        // Any panel left open is closed because the status it was opened for may have changed.
        HideAllTwoFactorPanels();

        // Method is compared as a string: "None" means off, "Email" means email codes, and any
        // other value is shown as an authenticator app.
        if (status.Method == "None")
        {
            TwoFactorStatusLabel.Text = "Off - add a second step to your login.";
            TwoFactorOffActions.IsVisible = true;
            DisableTwoFactorLinkButton.IsVisible = false;
            return;
        }

        TwoFactorStatusLabel.Text = status.Method == "Email"
            ? "On - email code at login."
            : "On - authenticator app at login.";
        TwoFactorOffActions.IsVisible = false;
        DisableTwoFactorLinkButton.IsVisible = true;
    }

    private async void OnEnableTotpClicked(object? sender, EventArgs e)
    {
        try
        {
            var setup = await _api.SetupTotpAsync();
            // The secret is shown as text so it can be typed into an authenticator app; the code
            // entry and error are cleared so an earlier attempt doesn't carry over.
            TotpSecretLabel.Text = $"Secret key: {setup.Secret}";
            TotpCodeEntry.Text = string.Empty;
            TotpErrorLabel.IsVisible = false;
            HideAllTwoFactorPanels();
            TotpSetupPanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't start setup", ex.Message, "OK");
        }
    }

    private async void OnConfirmTotpClicked(object? sender, EventArgs e)
    {
        try
        {
            // A null entry becomes an empty string and spaces are trimmed; on failure the panel
            // stays open and the error appears in it so the user can retry.
            await _api.EnableTotpAsync(TotpCodeEntry.Text?.Trim() ?? "");
            HideAllTwoFactorPanels();
            await LoadTwoFactorStatusAsync();
        }
        catch (Exception ex)
        {
            TotpErrorLabel.Text = ex.Message;
            TotpErrorLabel.IsVisible = true;
        }
    }

    private async void OnEnableEmailTwoFactorClicked(object? sender, EventArgs e)
    {
        try
        {
            await _api.SetupEmailTwoFactorAsync();
            EmailTwoFactorCodeEntry.Text = string.Empty;
            EmailTwoFactorErrorLabel.IsVisible = false;
            // The resend button may still be disabled showing "Sent!" from an earlier resend's
            // 15-second wait, so it is reset whenever the panel opens.
            ResendEmailTwoFactorButton.Text = "Resend code";
            ResendEmailTwoFactorButton.IsEnabled = true;
            HideAllTwoFactorPanels();
            EmailTwoFactorSetupPanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't send a confirmation code", ex.Message, "OK");
        }
    }

    private async void OnConfirmEmailTwoFactorClicked(object? sender, EventArgs e)
    {
        try
        {
            // As with the authenticator code, a failed confirmation leaves the panel open with the
            // error shown below the entry.
            await _api.EnableEmailTwoFactorAsync(EmailTwoFactorCodeEntry.Text?.Trim() ?? "");
            HideAllTwoFactorPanels();
            await LoadTwoFactorStatusAsync();
        }
        catch (Exception ex)
        {
            EmailTwoFactorErrorLabel.Text = ex.Message;
            EmailTwoFactorErrorLabel.IsVisible = true;
        }
    }

    private async void OnResendEmailTwoFactorClicked(object? sender, EventArgs e)
    {
        ResendEmailTwoFactorButton.IsEnabled = false;
        ResendEmailTwoFactorButton.Text = "Sending…";

        try
        {
            // Resending calls the same setup endpoint that sent the first code.
            await _api.SetupEmailTwoFactorAsync();
            ResendEmailTwoFactorButton.Text = "Sent!";
        }
        catch (Exception ex)
        {
            EmailTwoFactorErrorLabel.Text = ex.Message;
            EmailTwoFactorErrorLabel.IsVisible = true;
            ResendEmailTwoFactorButton.Text = "Resend code";
            ResendEmailTwoFactorButton.IsEnabled = true;
            return;
        }

        // After a successful send the button stays disabled for 15 seconds (15000 ms) before it
        // can be pressed again; the error path above returns early so the button comes back at
        // once.
        await Task.Delay(15000);
        ResendEmailTwoFactorButton.Text = "Resend code";
        ResendEmailTwoFactorButton.IsEnabled = true;
    }

    private void OnCancelTwoFactorSetupClicked(object? sender, EventArgs e)
    {
        // Cancelling only hides the panels; no API call is made and the shown status is unchanged.
        HideAllTwoFactorPanels();
    }

    private void OnShowDisableTwoFactorClicked(object? sender, EventArgs e)
    {
        // The password and error are cleared each time the panel opens, so nothing from a previous
        // attempt stays on screen.
        DisableTwoFactorPasswordEntry.Text = string.Empty;
        DisableTwoFactorErrorLabel.IsVisible = false;
        HideAllTwoFactorPanels();
        DisableTwoFactorPanel.IsVisible = true;
    }

    private void OnCancelDisableTwoFactorClicked(object? sender, EventArgs e)
    {
        HideAllTwoFactorPanels();
    }

    private async void OnConfirmDisableTwoFactorClicked(object? sender, EventArgs e)
    {
        try
        {
            // Unlike the codes, the password is sent untrimmed, exactly as typed.
            await _api.DisableTwoFactorAsync(DisableTwoFactorPasswordEntry.Text ?? "");
            HideAllTwoFactorPanels();
            await LoadTwoFactorStatusAsync();
        }
        catch (Exception ex)
        {
            DisableTwoFactorErrorLabel.Text = ex.Message;
            DisableTwoFactorErrorLabel.IsVisible = true;
        }
    }
}
