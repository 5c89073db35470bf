/*
 * Builds in code the row template for the admin page's promo list, where each row is a tappable
 * frame showing the item's Code and Summary on the left and its StatusText on the right.
 */
namespace NorvaDex.App.Views;

public partial class AdminPage : ContentPage
{
    private DataTemplate CreatePromoItemTemplate()
    {
        // The factory runs once for each row that gets created, so every row has its own frame,
        // gesture recognizer and labels.
        return new DataTemplate(() =>
        {
            var frame = new Frame { Padding = new Thickness(18, 14) };

            var tap = new TapGestureRecognizer();
            tap.Tapped += OnPromoTapped;
            // Binding "." makes the command parameter the row's whole data item, which the Tapped
            // event arguments then carry to OnPromoTapped.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            frame.GestureRecognizers.Add(tap);

            // The star column takes the remaining width for the text, and the auto column fits the
            // status label at the right edge.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var textStack = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(textStack, 0);

            var codeLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };
            codeLabel.SetBinding(Label.TextProperty, "Code");
            textStack.Children.Add(codeLabel);

            var summaryLabel = new Label();
            summaryLabel.SetBinding(Label.TextProperty, "Summary");
            // The page resources are checked before the application's. If neither has "Caption",
            // or its value is not a Style, the summary label keeps its default look.
            if (Resources.TryGetValue("Caption", out var captionStyle)
                || (Application.Current?.Resources.TryGetValue("Caption", out captionStyle) ?? false))
            {
                summaryLabel.Style = captionStyle as Style;
            }
            textStack.Children.Add(summaryLabel);

            grid.Children.Add(textStack);

            var statusLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "OpenSansSemibold",
                FontAttributes = FontAttributes.Bold,
                FontSize = 12
            };
            Grid.SetColumn(statusLabel, 1);
            statusLabel.SetBinding(Label.TextProperty, "StatusText");
            grid.Children.Add(statusLabel);

            frame.Content = grid;
            return frame;
        });
    }
}
