/*
 * Builds the row template for the servers list. Each row is a grid framed with padding and holds
 * four columns: a tier dot, a name and state stack, a load and ping stack, and an action button.
 * Every visual value comes from a binding by property name on the row's data item. The button
 * sends its own item as the command parameter to the page's click handler. Captions take a style
 * looked up first in the page's resources, then in the application's.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    /// <summary>
    /// Wraps one server in an object whose Server property may be null when it is created without
    /// the factory.
    /// </summary>
    private sealed class ServerListItemHolder
    {
        public Models.ServerListItem? Server { get; init; }

        public static ServerListItemHolder FromServer(Models.ServerListItem server)
        {
            return new ServerListItemHolder { Server = server };
        }
    }

    private DataTemplate CreateServerItemTemplate()
    {
        // The factory runs once per realized row, so each row gets its own controls and its own
        // Clicked subscription.
        return new DataTemplate(() =>
        {
            // Only the second column is Star, so it takes whatever width the other three leave. A
            // long name then truncates instead of pushing the metrics and button out of view.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var tierDot = new Ellipse
            {
                WidthRequest = 10,
                HeightRequest = 10,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalOptions = LayoutOptions.Center
            };
            // The path is resolved against the row's binding context, which is the list item, not
            // the page.
            tierDot.SetBinding(Shape.FillProperty, "TierColor");
            Grid.SetColumn(tierDot, 0);
            grid.Children.Add(tierDot);

            var titleStack = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(titleStack, 1);

            var nameLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            titleStack.Children.Add(nameLabel);

            // FindStyle can return null, in which case the label keeps the default style.
            var stateLabel = new Label
            {
                Style = FindStyle("Caption"),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            stateLabel.SetBinding(Label.TextProperty, "StateLine");
            titleStack.Children.Add(stateLabel);
            grid.Children.Add(titleStack);

            var metricsStack = new VerticalStackLayout
            {
                Spacing = 3,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetColumn(metricsStack, 2);

            var loadRow = new HorizontalStackLayout
            {
                Spacing = 5,
                HorizontalOptions = LayoutOptions.End
            };
            // Hiding the row also hides the load dot, so neither is shown without load text.
            loadRow.SetBinding(VisualElement.IsVisibleProperty, "LoadTextVisible");

            var loadDot = new Ellipse
            {
                WidthRequest = 7,
                HeightRequest = 7,
                VerticalOptions = LayoutOptions.Center
            };
            loadDot.SetBinding(Shape.FillProperty, "LoadColor");
            loadRow.Children.Add(loadDot);

            var loadLabel = new Label
            {
                Style = FindStyle("Caption"),
                FontSize = 11.5,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            loadLabel.SetBinding(Label.TextProperty, "LoadText");
            loadRow.Children.Add(loadLabel);
            metricsStack.Children.Add(loadRow);

            // The minimum width, together with end alignment, keeps the ping column from shifting
            // as the text length changes between rows.
            var pingLabel = new Label
            {
                Style = FindStyle("Caption"),
                MinimumWidthRequest = 64,
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap
            };
            pingLabel.SetBinding(Label.TextProperty, "PingText");
            metricsStack.Children.Add(pingLabel);
            grid.Children.Add(metricsStack);

            var actionButton = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 110
            };
            Grid.SetColumn(actionButton, 3);
            actionButton.SetBinding(Button.TextProperty, "ActionText");
            actionButton.SetBinding(VisualElement.IsEnabledProperty, "IsActionEnabled");
            actionButton.Clicked += OnServerActionClicked;
            // The "." path binds the parameter to the row's item itself. No Command is set, so the
            // parameter only tells the click handler which server was pressed.
            actionButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(actionButton);

            return new Frame
            {
                Padding = new Thickness(18, 14),
                Content = grid
            };
        });
    }

    /// <summary>
    /// Page resources are checked first, so a page-level key with the same name wins over the
    /// application one.
    /// </summary>
    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var local))
        {
            // If the key exists but is not a Style, this returns null without falling back to the
            // application resources.
            return local as Style;
        }

        // When Application.Current is null, the lifted comparison is false and the method returns
        // null.
        if (Application.Current?.Resources.TryGetValue(key, out var global) == true)
        {
            return global as Style;
        }

        return null;
    }
}
