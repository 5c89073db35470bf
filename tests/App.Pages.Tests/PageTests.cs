/*
 * Builds real pages in the shared MAUI test host and drives them through their named controls. The
 * checkout page's completion task stays pending after the modal push, and only the Done click
 * completes it and pops the page. The ad gate test checks how the config's connect-gate unit ids
 * become banner slots.
 */
using NorvaDex.App.Models;
using NorvaDex.App.Views;

namespace App.Pages.Tests;

public class PageTests
{
    /// <summary>
    /// Each test starts the host first, because the pages resolve StaticResource keys from
    /// Application.Current while they are constructed.
    /// </summary>
    public PageTests() => MauiTestHost.Start();

    [Fact]
    public async Task CheckoutPage_shows_the_address_and_completes_only_once_left()
    {
        var window = MauiTestHost.OpenWindow();
        var page = new CheckoutPage("https://checkout.example/pay/123");
        Assert.Equal("https://checkout.example/pay/123", page.FindByName<Label>("UrlLabel").Text);

        await window.Page!.Navigation.PushModalAsync(page);
        // The task is taken after the push and must still be pending here, so only the Done click
        // below can complete it.
        var waiting = page.WaitForCompletionAsync();
        Assert.False(waiting.IsCompleted);

        page.FindByName<Button>("DoneButton").SendClicked();
        // The one-minute bound turns a page that never completes into a failure instead of a hung
        // run.
        await waiting.WaitAsync(TimeSpan.FromMinutes(1));
        Assert.Empty(window.Navigation.ModalStack);
    }

    [Fact]
    public void ConnectAdGate_skips_blank_units_and_puts_the_large_slot_first_of_the_rest()
    {
        // Trace: "big" is kept, " " is blank and skipped, and "small" is kept, so "big" gets the
        // 250-high large slot and "small" a 50-high regular one.
        var config = new AdsConfigResponse(true, false, "", "", "", "", "", "", "", "", "", "", "",
            AdMobConnectGateUnitId: "big", AdMobConnectGateUnitId2: " ", AdMobConnectGateUnitId3: "small", "", "", "");
        var slots = new ConnectAdGatePage(config).FindByName<VerticalStackLayout>("AdContainer").Cast<AdBannerView>().ToList();
        Assert.Equal([("big", true, 250d), ("small", false, 50d)], slots.Select(s => (s.AdUnitId, s.Large, s.HeightRequest)));
    }
}
