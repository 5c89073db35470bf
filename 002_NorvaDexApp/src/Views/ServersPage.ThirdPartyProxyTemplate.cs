/*
 * Builds the card template for the servers page's proxy list. Each card is a frame around a
 * two-column grid: the left column stacks the item's name over a caption row of provider, protocol
 * and ping text, and the right column holds an action button. All text and the button's enabled
 * state bind by property name to each item. Caption styling comes from a lookup that checks page
 * resources first, then application resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorvaDex.App.Views;

public partial class ServersPage
{
    /// <summary>
    /// Each call returns a new template whose factory builds a fresh set of controls per created
    /// view, so every card gets its own labels, bindings and Clicked subscription.
    /// </summary>
    private DataTemplate CreateThirdPartyProxyTemplate()
    {
        return new DataTemplate(() =>
        {
            var frame = new Frame
            {
                Padding = new Thickness(18, 14)
            };

            // The star column takes the remaining width, so long text truncates there while the
            // auto column keeps the button at its measured size.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var details = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(details, 0);

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "Label");
            nameLabel.FontFamily = "OpenSansSemibold";
            nameLabel.FontAttributes = FontAttributes.Bold;
            nameLabel.FontSize = 15;
            nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
            details.Children.Add(nameLabel);

            var infoRow = new HorizontalStackLayout
            {
                Spacing = 6
            };

            var providerLabel = new Label();
            providerLabel.SetBinding(Label.TextProperty, "Provider");
            // If no "Caption" resource exists, the lookup yields null and the label keeps its
            // default style.
            providerLabel.SetValue(VisualElement.StyleProperty, FindPageResource("Caption"));
            providerLabel.LineBreakMode = LineBreakMode.TailTruncation;
            infoRow.Children.Add(providerLabel);

            var protocolLabel = new Label();
            protocolLabel.SetBinding(Label.TextProperty, "ProtocolLabel");
            protocolLabel.SetValue(VisualElement.StyleProperty, FindPageResource("Caption"));
            protocolLabel.FontAttributes = FontAttributes.Bold;
            infoRow.Children.Add(protocolLabel);

            var pingLabel = new Label();
            pingLabel.SetBinding(Label.TextProperty, "PingLabel");
            pingLabel.SetValue(VisualElement.StyleProperty, FindPageResource("Caption"));
            infoRow.Children.Add(pingLabel);

            details.Children.Add(infoRow);
            grid.Children.Add(details);

            var actionButton = new Button();
            Grid.SetColumn(actionButton, 1);
            actionButton.SetBinding(Button.TextProperty, "ActionText");
            actionButton.SetBinding(VisualElement.IsEnabledProperty, "IsActionEnabled");
            actionButton.Clicked += OnThirdPartyProxyActionClicked;
            // No Command is set, so this binding only carries the card's own proxy row, bound as
            // ".", on the button for OnThirdPartyProxyActionClicked to read.
            actionButton.SetBinding(Button.CommandParameterProperty, ".");
            actionButton.VerticalOptions = LayoutOptions.Center;
            // Keeps the auto-sized column from shrinking below 110 when the bound action text is
            // short.
            actionButton.MinimumWidthRequest = 110;
            grid.Children.Add(actionButton);

            frame.Content = grid;
            return frame;
        });
    }

    /// <summary>
    /// Page resources win over application resources with the same key; returns null when neither
    /// has the key.
    /// </summary>
    private object? FindPageResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Comparing with true lets a missing Application.Current fall through to the null return.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;

        return null;
    }
}
