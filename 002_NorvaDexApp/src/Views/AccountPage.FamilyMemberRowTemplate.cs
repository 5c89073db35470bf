/*
 * Builds the visual row for one family member in code. The row is a two-row grid: the left column
 * stacks the bound email and status text, and the next columns hold pause and remove buttons. Each
 * button passes its click to a handler on the page given to the constructor. Styles are looked up
 * on that page first, then on the application.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    private sealed partial class FamilyMemberRowTemplate
    {
        // The page whose handlers the row's buttons call and whose resources it reads.
        private readonly AccountPage root;

        internal FamilyMemberRowTemplate(AccountPage root) => this.root = root;

        internal object CreateRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            var emailLabel = new Label
            {
                FontSize = 14,
                FontFamily = "OpenSansSemibold",
                VerticalOptions = LayoutOptions.Center
            };
            // Paths like "Email" resolve against the binding context the grid inherits, so the row
            // shows whichever item it is attached to.
            emailLabel.SetBinding(Label.TextProperty, new Binding("Email"));
            grid.Add(emailLabel, 0, 0);

            var statusLabel = new Label
            {
                Style = (Style)SearchForStaticResource("Caption")
            };
            statusLabel.SetBinding(Label.TextProperty, new Binding("StatusLine"));
            grid.Add(statusLabel, 0, 1);

            var pauseButton = new Button
            {
                Style = (Style)SearchForStaticResource("GhostButton"),
                FontSize = 12,
                Padding = new Thickness(10, 6),
                VerticalOptions = LayoutOptions.Center
            };
            pauseButton.SetBinding(Button.TextProperty, new Binding("PauseButtonText"));
            pauseButton.Clicked += root.OnTogglePauseFamilyMemberClicked;
            // Binding the context to "." keeps the button's BindingContext equal to the row's
            // item, so a click handler can reach the clicked member through the sender.
            pauseButton.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
            grid.Add(pauseButton, 1, 0);
            // Spanning both rows centres the button beside the email and status lines together.
            Grid.SetRowSpan(pauseButton, 2);

            var removeButton = new Button
            {
                Text = "Remove",
                Style = (Style)SearchForStaticResource("GhostButton"),
                FontSize = 12,
                Padding = new Thickness(10, 6),
                VerticalOptions = LayoutOptions.Center
            };
            removeButton.Clicked += root.OnRemoveFamilyMemberClicked;
            removeButton.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
            grid.Add(removeButton, 2, 0);
            Grid.SetRowSpan(removeButton, 2);

            return grid;
        }

        /// <summary>
        /// A page resource wins over an application resource with the same key. If neither has the
        /// key, the application dictionary's indexer throws.
        /// </summary>
        private object SearchForStaticResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            return Application.Current!.Resources[key];
        }
    }
}
