/*
 * Binds one family-member row's labels and pause button text to properties of its binding context,
 * and passes that context to both buttons as their command parameter.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;

namespace NorvaDex.App.Views;

public partial class AccountPage
{
    private static void BindFamilyMemberRow(Label emailLabel, Label statusLabel, Button pauseButton, Button removeButton)
    {
        emailLabel.SetBinding(Label.TextProperty, nameof(FamilyMemberRowViewModel.Email));
        statusLabel.SetBinding(Label.TextProperty, nameof(FamilyMemberRowViewModel.StatusLine));
        pauseButton.SetBinding(Button.TextProperty, nameof(FamilyMemberRowViewModel.PauseButtonText));
        // The "." path binds to the binding context itself, so a command receives the whole row
        // object.
        pauseButton.SetBinding(Button.CommandParameterProperty, ".");
        removeButton.SetBinding(Button.CommandParameterProperty, ".");
    }
}
