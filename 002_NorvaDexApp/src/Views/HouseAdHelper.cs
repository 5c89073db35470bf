using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// Builds the content for an ad slot sized to <paramref name="heightRequest"/>: a web view of the
/// server-configured house ad URL when one is set, otherwise a test placeholder.
/// </summary>
internal static class HouseAdHelper
{
    /// <summary>
    /// True when a non-blank URL is set or test mode is on; whitespace-only URLs count as unset,
    /// matching BuildView.
    /// </summary>
    public static bool HasContent(AdsConfigResponse config)
        => !string.IsNullOrWhiteSpace(config.HouseAdUrl) || config.AdTestMode;

    /// <summary>
    /// BuildView does not check AdTestMode, so with no URL it always returns the placeholder;
    /// callers should check HasContent first so test placeholders appear only in test mode.
    /// </summary>
    public static View BuildView(AdsConfigResponse config, double heightRequest)
    {
        if (!string.IsNullOrWhiteSpace(config.HouseAdUrl))
        {
            return new WebView
            {
                Source = new UrlWebViewSource { Url = config.HouseAdUrl },
                HeightRequest = heightRequest,
                HorizontalOptions = LayoutOptions.Fill
            };
        }

        // Label truncates at the tail rather than wrapping, so short slots keep a single line.
        return new Frame
        {
            HeightRequest = heightRequest,
            Padding = new Thickness(12, 0),
            CornerRadius = 8,
            BorderColor = Color.FromArgb("#6ea1ff"),
            BackgroundColor = Color.FromArgb("#101828"),
            HorizontalOptions = LayoutOptions.Fill,
            Content = new Label
            {
                Text = "TEST AD placeholder  ·  set Ads:HouseAdUrl on the server to show a real house ad here",
                TextColor = Color.FromArgb("#8a95ad"),
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
    }
}
