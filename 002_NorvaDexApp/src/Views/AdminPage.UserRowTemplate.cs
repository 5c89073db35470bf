/*
 * Builds in code the visual row shown for each user on the admin page: a padded frame around a
 * two-column grid, with email and summary stacked on the left and a colored status on the right.
 * The labels bind to properties of the row's binding context, so one template serves every user.
 * Tapping the frame calls OnUserTapped.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorvaDex.App.Views
{
    public partial class AdminPage : ContentPage
    {
        private object CreateUserRow()
        {
            var frame = new Frame
            {
                Padding = new Thickness(18, 14)
            };

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnUserTapped;
            // The "." path binds the whole row item rather than one of its properties, so the tap
            // handler receives the user object as its parameter.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            frame.GestureRecognizers.Add(tapGestureRecognizer);

            // The star column takes all width the auto-sized status column leaves.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var textStack = new VerticalStackLayout
            {
                Spacing = 2
            };
            Grid.SetColumn(textStack, 0);

            var emailLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };
            emailLabel.SetBinding(Label.TextProperty, new Binding("Email"));
            textStack.Children.Add(emailLabel);

            var summaryLabel = new Label();
            summaryLabel.SetBinding(Label.TextProperty, new Binding("Summary"));
            // The page's resources are checked before the application's; if neither has Caption,
            // the label keeps its default style.
            if (Resources.TryGetValue("Caption", out var caption)
                || Application.Current?.Resources.TryGetValue("Caption", out caption) == true)
            {
                summaryLabel.Style = caption as Style;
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
            statusLabel.SetBinding(Label.TextProperty, new Binding("StatusText"));
            // StatusColor must supply a value usable as a text color.
            statusLabel.SetBinding(Label.TextColorProperty, new Binding("StatusColor"));
            grid.Children.Add(statusLabel);

            frame.Content = grid;
            return frame;
        }
    }
}
