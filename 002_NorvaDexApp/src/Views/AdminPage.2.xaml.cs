using System.Text.Json;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class AdminPage : ContentPage
{
    private readonly Dictionary<string, bool> _flags = new();

    /// <summary>
    /// Rebuilt on every read, so each request carries the current auth key, user code and token; a
    /// missing account sends empty strings for the last two.
    /// </summary>
    private static string AdminHeaders => JsonSerializer.Serialize(new
    {
        ak = AuthService.AuthKey,
        uc = AccountService.Data?.ActiveUserCode ?? "",
        tok = AccountService.Data?.Token ?? ""
    });

    public AdminPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Anyone who is not logged in or not flagged as an admin is sent away before any admin
        // endpoint is called.
        if (!AccountService.IsLoggedIn || !(AccountService.Data?.IsAdmin ?? false))
        {
            await Shell.Current.GoToAsync("///AddUser");
            return;
        }

        // The loads run one after another, and each one reports its own failure in an alert, so a
        // backend outage can show up to six alerts in a row.
        await LoadUsers();
        await LoadOrders();
        await LoadBans();
        await LoadPromos();
        await LoadFlags();
        await LoadSettings();
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private void OnUsersTabClicked(object? sender, EventArgs e)
    {
        SetTab(0);
    }

    private void OnOrdersTabClicked(object? sender, EventArgs e)
    {
        SetTab(1);
    }

    private void OnBansTabClicked(object? sender, EventArgs e)
    {
        SetTab(2);
    }

    private void OnPromoTabClicked(object? sender, EventArgs e)
    {
        SetTab(3);
    }

    private void OnSettingsTabClicked(object? sender, EventArgs e)
    {
        SetTab(4);
    }

    private void SetTab(int index)
    {
        var tabs = new[] { UsersTabButton, OrdersTabButton, BansTabButton, PromoTabButton, SettingsTabButton };
        // Each entry here is shown only when its position equals the selected tab, so the two
        // arrays must stay the same length and order.
        var sections = new VisualElement[] { UsersList, OrdersList, BansSection, PromoSection, SettingsSection };

        for (var i = 0; i < tabs.Length; i++)
        {
            var selected = i == index;
            // Tabs are indexed by position: index 0-4 must match the order of both arrays; any
            // other index leaves every tab unselected and every section hidden.
            tabs[i].BackgroundColor = selected
                ? (Color)Resources["Txt"]
                : (Color)Resources["Card"];
            tabs[i].TextColor = selected
                ? (Color)Resources["Bg"]
                : (Color)Resources["Txt"];
        }

        for (var i = 0; i < sections.Length; i++)
            sections[i].IsVisible = i == index;
    }

    private async Task LoadUsers()
    {
        try
        {
            // Every request gets a new client with a 15-second limit; a timeout raises an
            // exception that the catch below turns into an alert.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            var json = await http.GetStringAsync($"{ConnectService.BasePath}/users");
            var doc = JsonSerializer.Deserialize(json, SchemaJsonContext.Default.AdminListResponse);
            // A null body or null item list becomes an empty list, so the empty-view label is
            // shown instead of stale rows.
            UsersList.ItemsSource = doc?.Items ?? new List<AdminListItem>();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async Task LoadOrders()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            var json = await http.GetStringAsync($"{ConnectService.BasePath}/dedicated-orders");
            var doc = JsonSerializer.Deserialize(json, SchemaJsonContext.Default.AdminListResponse);
            OrdersList.ItemsSource = doc?.Items ?? new List<AdminListItem>();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async Task LoadBans()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            var json = await http.GetStringAsync($"{ConnectService.BasePath}/bans");
            var doc = JsonSerializer.Deserialize(json, SchemaJsonContext.Default.AdminListResponse);
            BansList.ItemsSource = doc?.Items ?? new List<AdminListItem>();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async Task LoadPromos()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            var json = await http.GetStringAsync($"{ConnectService.BasePath}/promo");
            var doc = JsonSerializer.Deserialize(json, SchemaJsonContext.Default.AdminListResponse);
            PromoList.ItemsSource = doc?.Items ?? new List<AdminListItem>();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async Task LoadFlags()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // One client and header set serve both flag requests.
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            foreach (var flag in new[] { "new-orders", "vpn-enabled" })
            {
                try
                {
                    var json = await http.GetStringAsync($"{ConnectService.BasePath}/flag?name={flag}");
                    var doc = JsonSerializer.Deserialize(json, SchemaJsonContext.Default.AdminFlagResponse);
                    // A missing or null value in the response is stored as false.
                    _flags[flag] = doc?.Value ?? false;
                }
                catch
                {
                    // A failed read of one flag does not stop the loop; "vpn-enabled" falls back
                    // to true and "new-orders" to false.
                    _flags[flag] = flag == "vpn-enabled";
                }
            }

            UpdateSettingsUI();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async Task LoadSettings()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            var json = await http.GetStringAsync($"{ConnectService.BasePath}/settings");
            var doc = JsonSerializer.Deserialize(json, SchemaJsonContext.Default.AdminSettingsResponse);
            // An absent app mode is passed on as an empty string.
            UpdateSettingsUI(doc?.AppMode ?? "");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private void UpdateSettingsUI(string currentMode = "")
    {
        FlagsList.ItemsSource = new[]
        {
            new { Key = "new-orders", LabelText = "New dedicated server orders" },
            new { Key = "vpn-enabled", LabelText = "Serverless mode" }
        };
    }


    private async void OnBanIpClicked(object? sender, EventArgs e)
    {
        var ip = await DisplayPromptAsync("Ban IP", "IP address to ban:");
        // A cancelled or empty prompt stops the ban before anything is sent.
        if (string.IsNullOrEmpty(ip))
            return;

        // Cancelling the reason prompt still bans the address, with an empty reason.
        var reason = await DisplayPromptAsync("Reason", "Reason (optional):") ?? "";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            // Only a thrown exception reaches the alert; the response status is not read, and the
            // ban list is reloaded either way.
            await http.PostAsync(
                $"{ConnectService.BasePath}/bans",
                new StringContent(
                    JsonSerializer.Serialize(new { ip, reason }),
                    System.Text.Encoding.UTF8,
                    "application/json"));
            await LoadBans();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async void OnCreatePromoClicked(object? sender, EventArgs e)
    {
        // An empty or cancelled code is left out of the body, leaving the backend to choose one.
        var code = await DisplayPromptAsync("Create promo", "Promo code (leave empty for random):");
        var amountText = await DisplayPromptAsync("Create promo", "Device total (1-100):");
        // A cancelled or empty amount stops without an error; text outside 1-100 is rejected, so
        // "0" and "101" both alert.
        if (string.IsNullOrEmpty(amountText))
            return;
        if (!int.TryParse(amountText, out var amount) || amount < 1 || amount > 100)
        {
            await DisplayAlert("Error", "Invalid amount (must be 1-100).", "OK");
            return;
        }

        var fees = await DisplayPromptAsync("Create promo", "Fees:");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Connect-Headers", AdminHeaders);
            var body = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(code))
                body["code"] = code;
            body["amount"] = amount;
            // A cancelled fees prompt is sent as "0"; any other text goes as typed, unparsed.
            body["fees"] = fees ?? "0";
            await http.PostAsync(
                $"{ConnectService.BasePath}/promo",
                new StringContent(
                    JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8,
                    "application/json"));
            // Like the ban request, the reply status is not read before the promo list is
            // reloaded.
            await LoadPromos();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }
}
