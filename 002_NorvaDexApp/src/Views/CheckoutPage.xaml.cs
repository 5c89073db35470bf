namespace NorvaDex.App.Views;

/// <summary>
/// Shows a payment provider's checkout page. It never learns the payment's outcome itself: it only
/// tells the caller when the user has left it, and the caller reloads the account to see what
/// changed.
/// </summary>
public partial class CheckoutPage : ContentPage
{
    private readonly TaskCompletionSource _completion = new();

    public CheckoutPage(string url)
    {
        InitializeComponent();
        UrlLabel.Text = url;
        CheckoutWebView.Source = url;
    }

    /// <summary>Completes once the page has been closed, by Done or by the back button.</summary>
    public Task WaitForCompletionAsync() => _completion.Task;

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _completion.TrySetResult();
    }

    private async void OnDoneClicked(object? sender, EventArgs e) => await Navigation.PopModalAsync();
}
