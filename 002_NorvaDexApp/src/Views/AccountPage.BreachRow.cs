namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    /// <summary>
    /// One row in the breach-screen result card.
    /// </summary>
    private record BreachRowViewModel(string Name, string Detail);
}
