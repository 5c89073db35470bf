/*
 * Shows a modal gate page holding up to three banner ads and reports whether the user chose to
 * continue (true) or cancel (false). ShowAsync builds the page, attaches a completion source,
 * pushes the page modally, waits for the result, then pops it. When the page appears, it waits
 * until every configured slot has loaded or failed, or 15 seconds pass. It then counts down five
 * seconds before enabling the Continue and Cancel buttons. The constructor creates the per-slot
 * signals, so they exist before OnAppearing awaits them.
 */
namespace NorvaDex.App.Views;

using System.Diagnostics.CodeAnalysis;
using System.Linq;
using NorvaDex.App.Models;

[SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "XamlC InitializeComponent requires a parameterless constructor; primary constructors don't support calling a non-default base constructor.")]
public partial class ConnectAdGatePage : ContentPage
{
    // Wait for each ad slot to report AdLoaded/AdFailedToLoad before starting the 5-sec countdown.
    // Capped at this timeout in case a slot never reports back.
    private static readonly TimeSpan AdLoadTimeout = TimeSpan.FromSeconds(15);

    private const int MinWaitSeconds = 5;

    private TaskCompletionSource<bool>? _tcs;
    /// <summary>
    /// Holds one signal per configured slot. With no unit IDs it stays empty, so Task.WhenAll
    /// completes at once and the countdown starts immediately.
    /// </summary>
    private readonly List<TaskCompletionSource> _adReadySignals = [];

    public ConnectAdGatePage(AdsConfigResponse config)
    {
        InitializeComponent();

        AddBannerSlot(config.AdMobConnectGateUnitId2, large: false);
        AddBannerSlot(config.AdMobConnectGateUnitId, large: true);
        AddBannerSlot(config.AdMobConnectGateUnitId3, large: false);
    }

    private void AddBannerSlot(string? adUnitId, bool large)
    {
        // A blank ID adds neither a view nor a signal, so the gate never waits on that slot.
        if (string.IsNullOrWhiteSpace(adUnitId))
            return;

        var tcs = new TaskCompletionSource();
        _adReadySignals.Add(tcs);

        AdContainer.Children.Add(new AdBannerView
        {
            AdUnitId = adUnitId,
            Large = large,
            HeightRequest = large ? 250 : 50,
            WidthRequest = large ? 300 : 320,
            HorizontalOptions = LayoutOptions.Center,
            AdLoaded = () => tcs.TrySetResult(),
            AdFailedToLoad = _ => tcs.TrySetResult(), // Treat failure as ready so the gate isn't blocked on a no-fill.
        });
    }

    public static async Task<bool> ShowAsync(INavigation navigation, AdsConfigResponse config)
    {
        var page = new ConnectAdGatePage(config);
        var tcs = new TaskCompletionSource<bool>();
        // TrySetResult in the handlers keeps only the first result; later clicks do nothing.
        page._tcs = tcs;
        await navigation.PushModalAsync(page);
        var result = await tcs.Task;
        await navigation.PopModalAsync();
        return result;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        CountdownLabel.Text = "Loading ad…";
        // The wait ends when either task finishes. For example, if one slot never reports, the
        // countdown begins after 15 seconds.
        await Task.WhenAny(Task.WhenAll(_adReadySignals.Select(s => s.Task)), Task.Delay(AdLoadTimeout));

        // The label shows 5 down to 1, about five seconds in total.
        for (int remaining = MinWaitSeconds; remaining > 0; remaining--)
        {
            CountdownLabel.Text = $"Continue in {remaining}…";
            await Task.Delay(1000);
        }

        CountdownLabel.Text = string.Empty;
        ContinueButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
    }

    private void OnContinueClicked(object? sender, EventArgs e) => _tcs?.TrySetResult(true);
    private void OnCancelClicked(object? sender, EventArgs e) => _tcs?.TrySetResult(false);

    protected override bool OnBackButtonPressed()
    {
        // The back button is swallowed during the wait; afterwards it acts like Cancel. Returning
        // true blocks default back handling, so ShowAsync's pop closes the page.
        if (!CancelButton.IsEnabled) return true;
        _tcs?.TrySetResult(false);
        return true;
    }
}
