using Microsoft.Maui.Controls;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

/// <summary>
/// Per-app exclusion picker. The user searches installed launcher
/// packages; toggling one rewrites the comma-separated exclusion list
/// kept in the secure store.
///
/// <para>
/// Operates in-process via <c>PackageManager.GetInstalledApplications</c>,
/// so the picker works the same whether or not a server is reachable.
/// </para>
/// </summary>
public partial class ExcludedAppsPage : ContentPage
{
    private readonly SecureStore _secureStore;
    private List<AppExclusionRowViewModel> _allApps = new();

    public ExcludedAppsPage(SecureStore secureStore)
    {
        InitializeComponent();
        _secureStore = secureStore;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs each time the page appears, so installed apps and saved choices are read fresh.
        await LoadAppsAsync();
    }

    private async Task LoadAppsAsync()
    {
        LoadingSpinner.IsRunning = true;
        LoadingSpinner.IsVisible = true;
        AppsList.IsVisible = false;

        var csv = await _secureStore.GetExcludedAppPackagesAsync();
        // Spaces are trimmed and empty entries dropped, so " a,,b " reads as {a, b}; duplicates
        // collapse in the set.
        var excluded = string.IsNullOrWhiteSpace(csv)
            ? new HashSet<string>()
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .ToHashSet();

        // PackageManager enumeration walks every installed package's
        // ApplicationInfo. Offload to a background thread so the UI
        // stays responsive and the spinner can be seen while it runs. A failed query is reported
        // and leaves the list as it was.
        try
        {
            _allApps = await Task.Run(() => EnumerateApps(excluded));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't list your apps", ex.Message, "OK");
        }

        AppsList.ItemsSource = _allApps;

        LoadingSpinner.IsRunning = false;
        LoadingSpinner.IsVisible = false;
        AppsList.IsVisible = true;
    }

    private static List<AppExclusionRowViewModel> EnumerateApps(HashSet<string> excluded)
    {
        var ctx = Android.App.Application.Context;
        var pm = ctx.PackageManager!;
        var ownPackage = ctx.PackageName;

        // Only packages that have a launch intent are offered, and this
        // app itself is left out.
        return pm.GetInstalledApplications(0)
            .Where(ai => ai.PackageName != ownPackage
                      && pm.GetLaunchIntentForPackage(ai.PackageName!) != null)
            .Select(ai => new AppExclusionRowViewModel(
                packageName: ai.PackageName!,
                displayName: ai.LoadLabel(pm)?.ToString() ?? ai.PackageName!,
                isExcluded: excluded.Contains(ai.PackageName!)))
            .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // A null, empty or all-space query restores the full list; otherwise rows match on display
        // name, ignoring case.
        var query = e.NewTextValue?.Trim();
        AppsList.ItemsSource = string.IsNullOrEmpty(query)
            ? _allApps
            : _allApps.Where(a => a.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async void OnAppToggled(object? sender, ToggledEventArgs e)
    {
        if (sender is not Switch sw || sw.BindingContext is not AppExclusionRowViewModel row) return;
        // Set before the list is rebuilt so the toggled row is counted.
        row.IsExcluded = e.Value;

        // Rebuilt from _allApps rather than the filtered list, so rows hidden by a search keep
        // their state; two excluded rows, a and b, save as "a,b".
        var csv = string.Join(",",
            _allApps.Where(a => a.IsExcluded).Select(a => a.PackageName));
        await _secureStore.SetExcludedAppPackagesAsync(csv);
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
}
