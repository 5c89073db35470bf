// Stand-in for the Google Mobile Ads SDK (AdMob) that the Android build loads its ads from: no ad
// network is reachable here, so every request ends the way AdMob ends an unfilled one.
namespace NorvaDex.App.Views;

internal static class AdNetwork
{
    /// <summary>
    /// Asks for one ad for <paramref name="adUnitId"/>. Null means an ad was filled; otherwise the
    /// text is the load error, as AdMob's LoadAdError message.
    /// </summary>
    public static Task<string?> LoadAsync(string adUnitId)
        => Task.FromResult<string?>($"No fill for ad unit {adUnitId}.");
}
