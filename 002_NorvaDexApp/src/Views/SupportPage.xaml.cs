/*
 * Shows the user's support tickets, lets them write a new one with an optional image attachment,
 * and opens a detail page when a row is tapped. Each time the page appears it fetches the tickets
 * and the user's profile, then starts loading ad banners without waiting for them. Submitting
 * creates the ticket first and uploads the attachment against the new ticket's id, then resets the
 * form and reloads the list. The handlers share two pieces of state: the picked file and a flag
 * that stops banners being inserted twice.
 */
using System.IO;
using System.Text.Json;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class SupportPage : ContentPage
{
    /// <summary>
    /// Matched against the lowercased file extension, so this list narrows the picker's broader
    /// Images filter.
    /// </summary>
    private static readonly IReadOnlyList<string> ImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

    private readonly ApiClient _api;
    /// <summary>
    /// Set only after a file passes the extension check, and cleared by the cancel handler, which
    /// submit also calls.
    /// </summary>
    private FileResult? _attachedFile;
    /// <summary>
    /// Set only after both banner slots are added, so a skipped or failed banner load is tried
    /// again the next time the page appears.
    /// </summary>
    private bool _didLoadAdBanner;

    public SupportPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var tickets = await _api.GetMyTicketsAsync();
            TicketsList.ItemsSource = tickets.Select(t => new TicketRowViewModel(t)).ToList();

            var me = await _api.GetMeAsync();
            // The banner task is not awaited, so the list is not held back, and its exceptions are
            // swallowed inside. Only an exact "Free" tier counts as free.
            _ = LoadAdBannerAsync(me.Tier == "Free", me.Role);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load tickets", ex.Message, "OK");
        }
    }

    // Free-tier users get the ad banners; in ad test mode admins and
    // owners see them as well.
    private async Task LoadAdBannerAsync(bool isFree, string role)
    {
        if (_didLoadAdBanner) return;
        try
        {
            var ads = await _api.GetAdsConfigAsync();
            if (!ads.Enabled) return;
            // Ads must be enabled for anyone to see them. A "Free" user with any role then sees
            // them. Someone on another tier sees them only if test mode is on and their role is
            // Admin or Owner.
            if (!isFree && !(ads.AdTestMode && role is ("Admin" or "Owner"))) return;

            ServersPage.AddBannerSlot(AdContainerTop, ads.AdMobSupportBannerUnitId);
            ServersPage.AddBannerSlot(AdContainerBottom, ads.AdMobSupportBannerUnitId2);
            _didLoadAdBanner = true;
        }
        catch { /* non-critical */ }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private void OnNewTicketClicked(object? sender, EventArgs e)
    {
        NewTicketFrame.IsVisible = true;
        NewTicketError.IsVisible = false;
    }

    private void OnCancelNewTicketClicked(object? sender, EventArgs e)
    {
        NewTicketFrame.IsVisible = false;
        SubjectEntry.Text = string.Empty;
        MessageEditor.Text = string.Empty;
        _attachedFile = null;
        AttachedFileLabel.IsVisible = false;
    }

    private async void OnAttachClicked(object? sender, EventArgs e)
    {
        try
        {
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Attach a screenshot",
                FileTypes = FilePickerFileType.Images,
            });
            if (result is null) return;
            // "photo.JPG" becomes ".jpg" and passes. A name with no extension gives "" and is
            // rejected.
            if (!ImageExtensions.Contains(Path.GetExtension(result.FileName).ToLowerInvariant()))
            {
                NewTicketError.Text = "Only PNG, JPEG, GIF, and WebP images are allowed.";
                NewTicketError.IsVisible = true;
                return;
            }
            _attachedFile = result;
            AttachedFileLabel.Text = result.FileName;
            AttachedFileLabel.IsVisible = true;
        }
        catch (Exception ex)
        {
            NewTicketError.Text = ex.Message;
            NewTicketError.IsVisible = true;
        }
    }

    private async void OnSubmitTicketClicked(object? sender, EventArgs e)
    {
        var subject = SubjectEntry.Text?.Trim() ?? "";
        var body = MessageEditor.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(body))
        {
            NewTicketError.Text = "Fill in both fields.";
            NewTicketError.IsVisible = true;
            return;
        }
        try
        {
            // If creation throws, the outer catch shows the error and the form stays open with its
            // text.
            var ticket = await _api.CreateTicketAsync(subject, body);
            if (_attachedFile is { } file)
            {
                try
                {
                    await using var stream = await file.OpenReadAsync();
                    // A missing content type falls back to image/png.
                    await _api.UploadTicketAttachmentAsync(ticket.Id, stream, file.FileName, file.ContentType ?? "image/png");
                }
                catch (Exception uploadEx)
                {
                    // An upload failure is only reported here. The ticket already exists, so the
                    // form is still reset and the list reloaded.
                    await DisplayAlert("Ticket submitted", "But the screenshot didn't upload: " + uploadEx.Message, "OK");
                }
            }
            // Reuses the cancel handler to hide and clear the form, including the attachment.
            OnCancelNewTicketClicked(sender, e);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            NewTicketError.Text = ex.Message;
            NewTicketError.IsVisible = true;
        }
    }

    private async void OnTicketTapped(object? sender, TappedEventArgs e)
    {
        // A tap whose parameter is not a row view model is ignored.
        if (e.Parameter is not TicketRowViewModel ticket) return;
        await Navigation.PushAsync(new TicketDetailPage(_api, ticket.Id));
    }
}
