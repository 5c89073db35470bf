using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class TicketDetailPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Guid _ticketId;
    private TicketDto? _ticket;
    private FileResult? _attachedFile;

    private static readonly IReadOnlyList<string> ImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

    public TicketDetailPage(ApiClient api, Guid ticketId)
    {
        InitializeComponent();
        _api = api;
        _ticketId = ticketId;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loading runs before marking read, so a failed load still tries the mark-read call.
        await LoadAsync();

        // Mark the ticket as read now that the user has opened it. Failures
        // are silently ignored.
        try { await _api.MarkTicketReadAsync(_ticketId); } catch { }
    }

    private async Task LoadAsync()
    {
        try
        {
            var tickets = await _api.GetMyTicketsAsync();
            // The ticket is found in the full list of the user's tickets; a missing id, such as
            // another user's ticket, leads to the alert and the page is popped.
            _ticket = tickets.FirstOrDefault(t => t.Id == _ticketId);
            if (_ticket is null)
            {
                await DisplayAlert("Not found", "This ticket couldn't be loaded.", "OK");
                await Navigation.PopAsync();
                return;
            }

            Render();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load ticket", ex.Message, "OK");
        }
    }

    private void Render()
    {
        var t = _ticket;
        if (t is null)
            return;

        SubjectLabel.Text = t.Subject;
        StatusLabel.Text = $"{t.Status} · opened {t.CreatedAt.LocalDateTime:MMM d, yyyy}";

        // Rebuild the conversation from scratch each time, keeping only the
        // header stack items (subject/status) at the top.
        while (MessagesStack.Children.Count > 2)
            MessagesStack.Children.RemoveAt(MessagesStack.Children.Count - 1);

        // The original message is always shown as the first "from the user"
        // bubble, even before any admin replies exist.
        var timeline = new List<(DateTimeOffset At, View Bubble)>
        {
            (t.CreatedAt, BuildBubble("You", t.Message, isSupport: false)),
        };

        foreach (var reply in t.Replies)
            timeline.Add((reply.CreatedAt, BuildBubble(reply.IsFromSupport ? "Support" : "You", reply.Message, reply.IsFromSupport)));

        foreach (var attachment in t.Attachments)
        {
            // An attachment counts as the user's own only when its uploader email equals the
            // ticket owner's; any other uploader is shown as Support.
            var fromSupport = attachment.UploadedByEmail != t.UserEmail;
            timeline.Add((attachment.CreatedAt, BuildAttachmentBubble(attachment, fromSupport)));
        }

        // The sort key is a DateTimeOffset, so bubbles are ordered by absolute instant, not by
        // local clock text. OrderBy is stable, so the original message stays ahead of a reply or
        // screenshot with the same timestamp.
        foreach (var (_, bubble) in timeline.OrderBy(item => item.At))
            MessagesStack.Children.Add(bubble);

        // Closed tickets stay visible as history but can't take new replies.
        ReplyBar.IsVisible = t.Status == "Open";
    }

    private static View BuildBubble(string who, string message, bool isSupport)
    {
        var frame = new Frame
        {
            Padding = new Thickness(14, 10),
            HasShadow = false,
            CornerRadius = 10,
            BackgroundColor = isSupport ? Color.FromArgb("#1C2A44") : Color.FromArgb("#101828"),
            HorizontalOptions = isSupport ? LayoutOptions.Start : LayoutOptions.End,
        };

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(new Label
        {
            Text = who,
            FontSize = 11,
            TextColor = Color.FromArgb("#77839B"),
            FontAttributes = FontAttributes.Bold,
        });
        stack.Children.Add(new Label
        {
            Text = message,
            FontSize = 14,
            TextColor = Color.FromArgb("#F3F6FC"),
        });

        frame.Content = stack;
        return frame;
    }

    // Shows a screenshot attached to the conversation, inline as an image in
    // its bubble rather than as a plain filename. The bytes are fetched
    // through the API client rather than pointing the Image straight at a URL.
    private View BuildAttachmentBubble(TicketAttachmentDto attachment, bool isSupport)
    {
        var image = new Image
        {
            WidthRequest = 220,
            HeightRequest = 160,
            Aspect = Aspect.AspectFit,
        };

        image.GestureRecognizers.Add(new TapGestureRecognizer());

        var frame = new Frame
        {
            Padding = new Thickness(14, 10),
            HasShadow = false,
            CornerRadius = 10,
            BackgroundColor = isSupport ? Color.FromArgb("#1C2A44") : Color.FromArgb("#101828"),
            HorizontalOptions = isSupport ? LayoutOptions.Start : LayoutOptions.End,
        };

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(new Label
        {
            Text = $"{(isSupport ? "Support" : "You")} attached a screenshot",
            FontSize = 11,
            TextColor = Color.FromArgb("#77839B"),
            FontAttributes = FontAttributes.Bold,
        });
        stack.Children.Add(image);
        stack.Children.Add(new Label
        {
            Text = attachment.FileName,
            FontSize = 11.5,
            TextColor = Color.FromArgb("#77839B"),
        });

        frame.Content = stack;

        // Fire-and-forget so the bubble can be returned and laid out at once; the image fills in
        // when the bytes arrive, even if Render has already replaced this bubble.
        _ = LoadAttachmentImageAsync(attachment, image);

        return frame;
    }

    private async Task LoadAttachmentImageAsync(TicketAttachmentDto attachment, Image image)
    {
        try
        {
            var bytes = await _api.GetTicketAttachmentBytesAsync(_ticketId, attachment.Id);
            // The factory can run more than once, so each call wraps the same byte array in a
            // fresh stream rather than handing out one that was already read.
            image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
        }
        catch
        {
            // The image stays blank; the filename label underneath still tells
            // the user which file this is.
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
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
            if (result is null)
                return;

            // The picker's image filter is not relied on alone; only these extensions are
            // accepted, compared in lower case so ".PNG" matches.
            if (!ImageExtensions.Contains(Path.GetExtension(result.FileName).ToLowerInvariant()))
            {
                await DisplayAlert("Can't attach that file", "Only PNG, JPEG, GIF, and WebP images are allowed.", "OK");
                return;
            }

            _attachedFile = result;
            ReplyAttachedFileLabel.Text = result.FileName;
            ReplyAttachedFileLabel.IsVisible = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't attach that file", ex.Message, "OK");
        }
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        var message = ReplyEditor.Text?.Trim();
        // The picked file is captured before any await, so a file attached while this send is
        // running is not uploaded here, and the reset below keeps it for the next send.
        var file = _attachedFile;
        // A blank or whitespace-only message with no file sends nothing.
        if (string.IsNullOrEmpty(message) && file is null)
            return;

        try
        {
            // The text reply is posted first; an image-only reply skips it.
            if (!string.IsNullOrEmpty(message))
                await _api.ReplyToTicketAsync(_ticketId, message);

            if (file is not null)
            {
                try
                {
                    await using var stream = await file.OpenReadAsync();
                    // The upload runs after the text reply, so a failure here means the text is
                    // already posted; it is reported without going to the outer catch, and the
                    // form is still reset below.
                    await _api.UploadTicketAttachmentAsync(_ticketId, stream, file.FileName, file.ContentType ?? "image/png");
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Reply sent", "But the screenshot didn't upload: " + ex.Message, "OK");
                }
            }

            ReplyEditor.Text = string.Empty;
            if (_attachedFile == file)
            {
                _attachedFile = null;
                ReplyAttachedFileLabel.IsVisible = false;
            }
            // Reloading picks up the new reply and attachment from the server and re-applies the
            // Open check on the reply bar.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't send reply", ex.Message, "OK");
        }
    }
}
