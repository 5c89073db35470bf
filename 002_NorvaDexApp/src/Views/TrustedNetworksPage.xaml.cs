/*
 * Keeps a user-edited list of trusted Wi-Fi network names. The list is reloaded from the secure
 * store each time the page appears, and the whole collection is passed back after every add or
 * remove. Because the observable collection is bound to the list view, changes show at once, and
 * an empty-state label swaps in when the list is empty. Names come from the connected network,
 * once location permission is granted, or from a text entry.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class TrustedNetworksPage : ContentPage
{
    private readonly SecureStore _secureStore;
    /// <summary>
    /// Bound as the list's item source once in the constructor, so it is cleared and refilled
    /// rather than replaced.
    /// </summary>
    private readonly ObservableCollection<string> _networks = [];

    public TrustedNetworksPage(SecureStore secureStore)
    {
        InitializeComponent();
        _secureStore = secureStore;
        NetworksList.ItemsSource = _networks;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Clearing first keeps each reappearance from duplicating entries.
        _networks.Clear();
        foreach (var ssid in await _secureStore.GetTrustedNetworksAsync())
            _networks.Add(ssid);
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        EmptyLabel.IsVisible = _networks.Count == 0;
        NetworksList.IsVisible = _networks.Count > 0;
    }

    private Task SaveAsync() => _secureStore.SetTrustedNetworksAsync(_networks);

    private async Task AddAsync(string ssid)
    {
        ssid = ssid?.Trim() ?? "";
        // A null or whitespace-only name trims to empty and is dropped. Matching ignores case, so
        // "Home" is rejected when "home" is already listed.
        if (ssid.Length == 0 || _networks.Contains(ssid, StringComparer.OrdinalIgnoreCase)) return;
        _networks.Add(ssid);
        await SaveAsync();
        UpdateEmptyState();
    }

    private void ShowStatus(string text, bool isError)
    {
        AddCurrentStatus.Text = text;
        // Picks the "Rust" resource colour for errors and "Green" otherwise.
        AddCurrentStatus.TextColor = (Color)Application.Current!.Resources[isError ? "Rust" : "Green"];
        AddCurrentStatus.IsVisible = true;
    }

    private async void OnAddCurrentNetworkClicked(object sender, EventArgs e)
    {
        AddCurrentStatus.IsVisible = false;

        var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        if (status != PermissionStatus.Granted)
        {
            ShowStatus("Location permission is needed to read the current Wi-Fi network's name on Android.", isError: true);
            return;
        }

        var ssid = await NetworkNameService.GetCurrentWifiSsidAsync();
        if (ssid is null)
        {
            ShowStatus("Couldn't detect a connected Wi-Fi network - make sure you're on Wi-Fi (not mobile data or ethernet), or type the name below.", isError: true);
            return;
        }

        // Checked here as well as in AddAsync so the user sees an "already trusted" message
        // instead of nothing happening.
        if (_networks.Contains(ssid, StringComparer.OrdinalIgnoreCase))
        {
            ShowStatus($"\"{ssid}\" is already trusted.", isError: false);
            return;
        }

        await AddAsync(ssid);
        ShowStatus($"Added \"{ssid}\".", isError: false);
    }

    private async void OnAddManualClicked(object sender, EventArgs e)
    {
        await AddAsync(ManualSsidEntry.Text);
        // The entry is cleared even when the name was rejected.
        ManualSsidEntry.Text = "";
    }

    private async void OnRemoveClicked(object sender, EventArgs e)
    {
        // Each row's remove button carries that row's SSID string as its binding context; any
        // other sender is ignored.
        if (sender is not Button { BindingContext: string ssid }) return;
        _networks.Remove(ssid);
        await SaveAsync();
        UpdateEmptyState();
    }

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}
