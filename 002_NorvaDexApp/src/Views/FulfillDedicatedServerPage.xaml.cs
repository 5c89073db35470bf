/*
 * A page where an admin enters six connection details for a user's dedicated server, either to
 * fulfill an order or to edit an existing server. The constructor sets the labels from the edit
 * flag and fills the fields from an existing row. On submit, the page trims the inputs, requires
 * all six, and calls one of two ApiClient methods with the user id. It returns to the previous
 * page on success and shows the exception message on failure.
 */
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class FulfillDedicatedServerPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Guid _userId;
    /// <summary>
    /// Set once in the constructor, this flag chooses between the edit call and the fulfill call on
    /// submit.
    /// </summary>
    private readonly bool _isEdit;

    public FulfillDedicatedServerPage(ApiClient api, Guid userId, string email, bool isEdit, DedicatedServerOrderRow? existing)
    {
        InitializeComponent();
        _api = api;
        _userId = userId;
        _isEdit = isEdit;
        TitleLabel.Text = isEdit ? "Edit server" : "Fulfill order";
        SubmitButton.Text = isEdit ? "Save" : "Fulfill";
        SubLabel.Text = isEdit
            ? $"Update this server's connection details for {email} - e.g. after moving them to a different box."
            : $"Fill this in once you've actually bought and set up the real server (WireGuard + peer-agent running) for {email}.";
        // A null row leaves the entries blank; a row fills them regardless of the edit flag.
        if (existing != null)
        {
            NameEntry.Text = existing.ServerName;
            RegionEntry.Text = existing.ServerRegion;
            EndpointEntry.Text = existing.ServerPublicEndpoint;
            PublicKeyEntry.Text = existing.ServerPublicKey;
            AgentUrlEntry.Text = existing.ServerPeerAgentBaseUrl;
            AgentKeyEntry.Text = existing.ServerPeerAgentApiKey;
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        // Null text becomes "", and trimming turns whitespace-only input like "  " into "", so the
        // emptiness check below rejects both.
        var req = new FulfillDedicatedServerRequest(
            NameEntry.Text?.Trim() ?? "",
            RegionEntry.Text?.Trim() ?? "",
            EndpointEntry.Text?.Trim() ?? "",
            PublicKeyEntry.Text?.Trim() ?? "",
            AgentUrlEntry.Text?.Trim() ?? "",
            AgentKeyEntry.Text?.Trim() ?? "");
        if (string.IsNullOrEmpty(req.Name) || string.IsNullOrEmpty(req.Region) || string.IsNullOrEmpty(req.PublicEndpoint) ||
            string.IsNullOrEmpty(req.ServerPublicKey) || string.IsNullOrEmpty(req.PeerAgentBaseUrl) || string.IsNullOrEmpty(req.PeerAgentApiKey))
        {
            ErrorLabel.Text = "All fields are required.";
            ErrorLabel.IsVisible = true;
            return;
        }
        ErrorLabel.IsVisible = false;
        Spinner.IsRunning = true;
        Spinner.IsVisible = true;
        // The button stays disabled while the request is awaited, so a second tap cannot send a
        // duplicate request.
        SubmitButton.IsEnabled = false;
        try
        {
            if (_isEdit)
                await _api.AdminEditDedicatedServerAsync(_userId, req);
            else
                await _api.AdminFulfillDedicatedServerOrderAsync(_userId, req);
            // The page closes only after the call succeeds; on an exception the page stays open
            // and the entered values are kept.
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            // This runs on success and on failure, so the spinner and button are always reset.
            Spinner.IsRunning = false;
            Spinner.IsVisible = false;
            SubmitButton.IsEnabled = true;
        }
    }
}
