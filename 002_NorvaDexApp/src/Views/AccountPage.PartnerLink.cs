/*
 * Handles a tap on the account page by opening a fixed web address in the system's preferred
 * browser.
 */
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    void OnVisit(object sender, EventArgs e)
    {
        try { Browser.Default.OpenAsync("https://PrideRa.org", BrowserLaunchMode.SystemPreferred); } catch { }
    }
}
