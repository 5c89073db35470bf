namespace NorvaDex.App.Views;

/// <summary>
/// An AdMob banner slot. The ad is requested once, when the slot is placed in a layout, and the
/// outcome is reported through <see cref="AdLoaded"/> or <see cref="AdFailedToLoad"/>; an unfilled
/// slot shows the server's house ad (<see cref="HouseAdHelper"/>) when it has one, else stays empty.
/// </summary>
public class AdBannerView : ContentView
{
    private bool _requested;

    public string AdUnitId { get; set; } = "";

    /// <summary>True asks for the 300x250 medium rectangle instead of the 320x50 banner.</summary>
    public bool Large { get; set; }

    public Action? AdLoaded { get; set; }

    /// <summary>Gets the load error's message.</summary>
    public Action<string>? AdFailedToLoad { get; set; }

    /// <summary>
    /// Callers set the unit id and callbacks in an initializer and then add the slot, so the
    /// request waits for the parent to be set rather than going out from a property setter.
    /// </summary>
    protected override async void OnParentSet()
    {
        base.OnParentSet();
        if (Parent is null || _requested) return;
        _requested = true;

        var error = await AdNetwork.LoadAsync(AdUnitId);
        if (error is null) AdLoaded?.Invoke();
        else
        {
            AdFailedToLoad?.Invoke(error);
            try
            {
                var config = await App.Services.GetRequiredService<Services.ApiClient>().GetAdsConfigAsync();
                if (HouseAdHelper.HasContent(config)) Content = HouseAdHelper.BuildView(config, HeightRequest);
            }
            catch
            {
                // Non-critical - the unfilled slot just stays empty.
            }
        }
    }
}

/// <summary>
/// A native-ad slot; it is requested the same way as a banner and, like one, falls back to the
/// house ad when nothing fills it.
/// </summary>
public class NativeAdMobView : AdBannerView
{
}
