/*
 * Code-behind for an admin screen that lists users, dedicated server orders, banned IPs, promo
 * codes and, for an Owner, feature flags, all fetched through the shared ApiClient. OnAppearing
 * loads every list one after another, and each loader catches its own failure and shows an alert,
 * so one failed request does not stop the others. Tab buttons switch which list is visible through
 * ShowTab. Tap handlers offer actions in action sheets, call the API and then reload only the list
 * they changed. The role string passed in decides which extra options appear.
 */
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class AdminPage : ContentPage
{
    /// <summary>
    /// Client used for every admin request this page makes.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Role of the signed-in admin; it is compared against the literal "Owner" to unlock flags,
    /// deletion and higher role choices.
    /// </summary>
    private readonly string _myRole;

    /// <summary>
    /// Item templates are assigned before the fields are set, so the lists are ready to render rows
    /// before any data arrives.
    /// </summary>
    public AdminPage(ApiClient api, string myRole)
    {
        InitializeComponent();
        UsersList.ItemTemplate = new DataTemplate(CreateUserRow);
        PromoList.ItemTemplate = CreatePromoItemTemplate();
        _api = api;
        _myRole = myRole;
    }

    /// <summary>
    /// Runs on the first display and again whenever a pushed page such as
    /// FulfillDedicatedServerPage is popped, so every list is refetched each time. The loads are
    /// awaited in sequence, and an error alert from one can appear before the next request starts.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadUsersAsync();
        await LoadOrdersAsync();
        await LoadBansAsync();
        await LoadPromoAsync();
        // Only the exact role string "Owner" reveals the settings tab and fetches flags; other
        // roles never call the flags endpoint.
        if (_myRole == "Owner")
        {
            SettingsTabButton.IsVisible = true;
            await LoadSettingsAsync();
        }
    }

    /// <summary>
    /// Holds the current flag rows so they stay referenced by this page; each successful load
    /// replaces the whole list.
    /// </summary>
    private List<FlagRowViewModel> _flagRows = new();

    /// <summary>
    /// Also used after a failed flag update to resync the switches with the server, and it catches
    /// its own errors, so that retry never throws back into the toggle handler.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            var flags = await _api.AdminListFlagsAsync();
            // Setting ItemsSource can fire Toggled on switches as their rows bind, so the flag is
            // raised before the assignment and lowered after it.
            _suppressFlagToggle = true;
            _flagRows = flags.Select(f => new FlagRowViewModel(f)).ToList();
            FlagsList.ItemsSource = _flagRows;
            _suppressFlagToggle = false;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load settings", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Shared between LoadSettingsAsync and OnFlagSwitchToggled; while it is true, switch changes
    /// are treated as display updates rather than user edits.
    /// </summary>
    private bool _suppressFlagToggle;

    private async void OnFlagSwitchToggled(object sender, ToggledEventArgs e)
    {
        // Ignore toggles raised while LoadSettingsAsync repopulates the list.
        if (_suppressFlagToggle) return;
        // The row comes from the switch's BindingContext, so the handler only acts on switches
        // inside a flag row template.
        if (sender is not Switch sw || sw.BindingContext is not FlagRowViewModel row) return;
        try
        {
            // Sends the switch's new value straight away, with no confirmation; e.Value is the
            // state the user just set.
            await _api.AdminSetFlagAsync(row.Key, e.Value);
        }
        catch (Exception ex)
        {
            await DisplayAlert($"Couldn't update {row.DisplayName}", ex.Message, "OK");
            await LoadSettingsAsync(); // re-fetch so the switch shows the value that actually stuck
        }
    }

    /// <summary>
    /// Each successful reload replaces ItemsSource with freshly wrapped rows, so rows never carry
    /// state from one load to the next. On failure the previous list stays as it was.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        try
        {
            var users = await _api.AdminListUsersAsync();
            UsersList.ItemsSource = users.Select(u => new AdminUserRowViewModel(u)).ToList();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load users", ex.Message, "OK");
        }
    }

    private async Task LoadOrdersAsync()
    {
        try
        {
            var orders = await _api.AdminListDedicatedServerOrdersAsync();
            OrdersList.ItemsSource = orders.Select(o => new DedicatedServerOrderRowViewModel(o)).ToList();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load dedicated server orders", ex.Message, "OK");
        }
    }

    private async Task LoadBansAsync()
    {
        try
        {
            var bans = await _api.AdminListBannedIpsAsync();
            BansList.ItemsSource = bans.Select(b => new BannedIpRowViewModel(b)).ToList();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load banned IPs", ex.Message, "OK");
        }
    }

    private async Task LoadPromoAsync()
    {
        try
        {
            var promos = await _api.AdminListPromoCodesAsync();
            PromoList.ItemsSource = promos.Select(p => new PromoCodeRowViewModel(p)).ToList();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't load promo codes", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Exactly one tab is normally passed true; settings defaults to false, so the four
    /// non-settings handlers hide the settings section without naming it.
    /// </summary>
    private void ShowTab(bool users, bool orders, bool bans, bool promo, bool settings = false)
    {
        UsersList.IsVisible = users;
        OrdersList.IsVisible = orders;
        BansSection.IsVisible = bans;
        PromoSection.IsVisible = promo;
        SettingsSection.IsVisible = settings;
        // Inactive tabs get the TextButton style; the active one keeps the default button style.
        var inactiveStyle = (Style)Application.Current!.Resources["TextButton"];
        UsersTabButton.Style = users ? null : inactiveStyle;
        OrdersTabButton.Style = orders ? null : inactiveStyle;
        BansTabButton.Style = bans ? null : inactiveStyle;
        PromoTabButton.Style = promo ? null : inactiveStyle;
        SettingsTabButton.Style = settings ? null : inactiveStyle;
    }

    /// <summary>
    /// Each handler shows only its own section, for example the orders tab passes true for orders
    /// and false for the rest.
    /// </summary>
    private void OnUsersTabClicked(object sender, EventArgs e) => ShowTab(users: true, orders: false, bans: false, promo: false);
    private void OnOrdersTabClicked(object sender, EventArgs e) => ShowTab(users: false, orders: true, bans: false, promo: false);
    private void OnBansTabClicked(object sender, EventArgs e) => ShowTab(users: false, orders: false, bans: true, promo: false);
    private void OnPromoTabClicked(object sender, EventArgs e) => ShowTab(users: false, orders: false, bans: false, promo: true);
    private void OnSettingsTabClicked(object sender, EventArgs e) => ShowTab(users: false, orders: false, bans: false, promo: false, settings: true);

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();

    /// <summary>
    /// The tapped row arrives as the gesture parameter; the sheet is built from that user's current
    /// state, so a suspended user is offered "Unsuspend" instead of "Suspend".
    /// </summary>
    private async void OnUserTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not AdminUserRowViewModel row) return;
        var user = row.Source;
        var options = new List<string>
        {
            user.IsSuspended ? "Unsuspend" : "Suspend",
            "Change role",
            "Change tier",
            "Adjust balance",
        };
        // Deletion is only offered to an Owner; other admins never see the option.
        if (_myRole == "Owner") options.Add("Delete");

        var choice = await DisplayActionSheet(user.Email, "Cancel", null, options.ToArray());
        // A dismissed sheet returns null and the cancel button returns "Cancel"; both end the
        // handler without any request.
        if (choice is null or "Cancel") return;

        try
        {
            switch (choice)
            {
                case "Suspend":
                    // A cancelled reason prompt yields null, and the suspension is still sent,
                    // with that null reason.
                    var reason = await DisplayPromptAsync("Suspend", "Reason (optional):", "OK", "Cancel");
                    await _api.AdminSuspendAsync(user.Id, reason);
                    break;
                case "Unsuspend":
                    await _api.AdminUnsuspendAsync(user.Id);
                    break;
                case "Change role":
                    var isOwner = _myRole == "Owner";
                    // Non-owners may only assign User or Support, so only an Owner can grant Admin
                    // or Owner.
                    string[] roleChoices = isOwner ? ["User", "Support", "Admin", "Owner"] : ["User", "Support"];
                    var newRole = await DisplayActionSheet("New role", "Cancel", null, roleChoices);
                    if (newRole is null or "Cancel") return;
                    await _api.AdminSetRoleAsync(user.Id, newRole);
                    break;
                case "Change tier":
                    var newTier = await DisplayActionSheet("New tier", "Cancel", null, new[] { "Free", "Subscribed", "PayPerUse" });
                    if (newTier is null or "Cancel") return;
                    await _api.AdminSetTierAsync(user.Id, newTier);
                    break;
                case "Adjust balance":
                    var dollars = await DisplayPromptAsync("Adjust balance", $"Amount in dollars for {user.Email} (negative to take money off, e.g. -9):", "OK", "Cancel");
                    // Zero is rejected along with blank or unparsable input, because an adjustment
                    // of nothing has no effect.
                    if (string.IsNullOrWhiteSpace(dollars) || !double.TryParse(dollars, out var dollarsValue) || dollarsValue == 0)
                    {
                        // A null result means the prompt was cancelled, so no error alert is
                        // shown; only bad typed input gets one.
                        if (dollars is not null) await DisplayAlert("Invalid amount", "Enter a valid, non-zero dollar amount.", "OK");
                        return;
                    }
                    // Unlike the suspend reason, this one is mandatory: cancelling gives null,
                    // which also counts as blank and shows the alert.
                    var topUpReason = await DisplayPromptAsync("Adjust balance", "Reason (required - shown in the audit log):", "OK", "Cancel");
                    if (string.IsNullOrWhiteSpace(topUpReason))
                    {
                        await DisplayAlert("Reason required", "A reason is required.", "OK");
                        return;
                    }
                    // Dollars become whole cents, for example -9 becomes -900 and 9.99 becomes
                    // 999; Math.Round absorbs tiny floating-point errors before the int cast.
                    await _api.AdminTopUpAsync(user.Id, (int)Math.Round(dollarsValue * 100), topUpReason);
                    break;
                case "Delete":
                    if (!await DisplayAlert("Delete account", $"Permanently delete {user.Email}? This can't be undone.", "Delete", "Cancel")) return;
                    await _api.AdminDeleteUserAsync(user.Id);
                    break;
            }
            // Reached only when the chosen action completed; the early returns inside the switch
            // skip this reload because nothing changed.
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Action failed", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The offered actions depend on whether the order is already fulfilled: open orders can be
    /// fulfilled, countered or cancelled, while fulfilled ones can be edited or revoked.
    /// </summary>
    private async void OnOrderTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not DedicatedServerOrderRowViewModel row) return;
        var order = row.Source;
        var options = order.IsFulfilled
            ? new[] { "Edit", "Revoke" }
            : new[] { "Fulfill", "Counter-offer", "Cancel & refund" };

        var choice = await DisplayActionSheet(order.Email, "Cancel", null, options);
        if (choice is null or "Cancel") return;

        try
        {
            switch (choice)
            {
                case "Fulfill":
                    // Requests are keyed by order.UserId, not an order id, so every order action
                    // targets the user's order.
                    await Navigation.PushAsync(new FulfillDedicatedServerPage(_api, order.UserId, order.Email, isEdit: false, existing: null));
                    return; // our OnAppearing reloads the orders when that page is popped
                case "Edit":
                    await Navigation.PushAsync(new FulfillDedicatedServerPage(_api, order.UserId, order.Email, isEdit: true, existing: order));
                    return; // our OnAppearing reloads the orders when that page is popped
                case "Counter-offer":
                {
                    // The prompt falls back to generic wording when the order has no preferred
                    // location.
                    var location = await DisplayPromptAsync("Counter-offer", $"Can't get {order.Email} a server in {order.PreferredLocation ?? "their requested location"}? What location can you offer instead?", "OK", "Cancel");
                    // Both a cancelled prompt (null) and a blank entry abort, since a
                    // counter-offer needs a location.
                    if (string.IsNullOrWhiteSpace(location)) return;
                    var note = await DisplayPromptAsync("Counter-offer", "Anything to tell them about it (ping, specs, etc.)? Leave blank to skip.", "OK", "Cancel");
                    // The location is trimmed, and a blank or cancelled note is sent as null
                    // rather than an empty string.
                    await _api.AdminSendDedicatedServerCounterOfferAsync(order.UserId, new DedicatedServerCounterOfferRequest(location.Trim(), string.IsNullOrWhiteSpace(note) ? null : note.Trim()));
                    break;
                }
                case "Cancel & refund":
                    // The confirm dialog uses "Never mind" as its dismiss label, so it cannot be
                    // confused with the "Cancel order" action.
                    if (!await DisplayAlert("Cancel order", $"Cancel {order.Email}'s dedicated server order and refund what they paid?", "Cancel order", "Never mind")) return;
                    await _api.AdminCancelDedicatedServerOrderAsync(order.UserId);
                    break;
                case "Revoke":
                    if (!await DisplayAlert("Revoke server", $"Take away {order.Email}'s dedicated server? This does NOT automatically refund them - future billing stops, but they keep whatever they already paid for.", "Revoke", "Never mind")) return;
                    await _api.AdminRevokeDedicatedServerAsync(order.UserId);
                    break;
            }
            // Only actions that finish here reach the reload; the fulfill and edit cases return
            // early and rely on OnAppearing.
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Action failed", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The IP is trimmed before validation and again before sending, so the banned value is the one
    /// that passed the check.
    /// </summary>
    private async void OnBanIpClicked(object sender, EventArgs e)
    {
        var ip = await DisplayPromptAsync("Ban an IP", "IP address:", "OK", "Cancel");
        if (string.IsNullOrWhiteSpace(ip)) return;
        // IPAddress.TryParse accepts both IPv4 and IPv6 text; anything else stops the flow before
        // the reason prompt.
        if (!System.Net.IPAddress.TryParse(ip.Trim(), out _))
        {
            await DisplayAlert("Invalid IP", "That doesn't look like a valid IP address.", "OK");
            return;
        }
        // Cancelling the reason prompt still bans the IP, with a null reason.
        var reason = await DisplayPromptAsync("Ban an IP", "Reason (optional, shown in the audit log):", "OK", "Cancel");
        try
        {
            await _api.AdminBanIpAsync(ip.Trim(), reason);
            await LoadBansAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't ban that IP", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Unbanning is keyed by the ban's Id, not by its address, and happens only after the user
    /// confirms.
    /// </summary>
    private async void OnBanTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not BannedIpRowViewModel row) return;
        var ban = row.Source;
        if (!await DisplayAlert("Unban IP", $"Unban {ban.IpAddress}?", "Unban", "Cancel")) return;
        try
        {
            await _api.AdminUnbanIpAsync(ban.Id);
            await LoadBansAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't unban that IP", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Leaving the code prompt blank is allowed, while cancelling it aborts; this is the only
    /// prompt where an empty result is kept.
    /// </summary>
    private async void OnCreatePromoClicked(object sender, EventArgs e)
    {
        var code = await DisplayPromptAsync("Create promo code", "Code (leave blank to auto-generate):", "OK", "Cancel");
        if (code is null) return; // any input-sheet Cancel (or the hardware Back key) aborts
        var amount = await DisplayPromptAsync("Create promo code", "Amount in dollars:", "OK", "Cancel", keyboard: Microsoft.Maui.Keyboard.Numeric);
        // The amount must be strictly positive, so 0 and negative values are refused, unlike
        // balance adjustments, which allow negatives.
        if (string.IsNullOrWhiteSpace(amount) || !double.TryParse(amount, out var amountValue) || amountValue <= 0)
        {
            if (amount is not null) await DisplayAlert("Invalid amount", "Enter a valid dollar amount.", "OK");
            return;
        }
        var maxRedemptions = await DisplayPromptAsync("Create promo code", "Max redemptions (leave blank for unlimited):", "OK", "Cancel", keyboard: Microsoft.Maui.Keyboard.Numeric);
        if (maxRedemptions is null) return; // Cancel aborts here too
        // Null means unlimited; a blank answer keeps it null, and a typed value must be an integer
        // of at least 1, for example "0" or "2.5" is rejected.
        int? maxRedemptionsValue = null;
        if (!string.IsNullOrWhiteSpace(maxRedemptions))
        {
            if (!int.TryParse(maxRedemptions, out var parsed) || parsed <= 0)
            {
                await DisplayAlert("Invalid amount", "Max redemptions must be a whole number of at least 1.", "OK");
                return;
            }
            maxRedemptionsValue = parsed;
        }

        try
        {
            // Same dollars-to-cents conversion as balance adjustments: 4.99 becomes 499. A blank
            // or whitespace-only code goes up as null so the server generates one; any other code
            // is trimmed first. The code never expires: nothing here asks for an expiry date.
            await _api.AdminCreatePromoCodeAsync(string.IsNullOrWhiteSpace(code) ? null : code.Trim(), (int)Math.Round(amountValue * 100), maxRedemptionsValue, expiresAt: null);
            await LoadPromoAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Couldn't create that code", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The sheet's toggle label follows the promo's current IsActive, and the else branches below
    /// test the same flag, so the action sent always matches the label shown.
    /// </summary>
    private async void OnPromoTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not PromoCodeRowViewModel row) return;
        var promo = row.Source;
        var toggleLabel = promo.IsActive ? "Deactivate" : "Reactivate";
        // "Delete" is the sheet's destruction button, so it is returned as its own choice string.
        var choice = await DisplayActionSheet(promo.Code, "Cancel", "Delete", toggleLabel);
        if (choice is null or "Cancel") return;

        try
        {
            if (choice == "Delete")
            {
                // Deletion asks for a second confirmation; declining returns before the request
                // and the reload.
                if (!await DisplayAlert("Delete promo code", $"Permanently delete {promo.Code}? This can't be undone - its redemption history goes with it.", "Delete", "Cancel")) return;
                await _api.AdminDeletePromoCodeAsync(promo.Id);
            }
            else if (promo.IsActive)
            {
                await _api.AdminDeactivatePromoCodeAsync(promo.Id);
            }
            else
            {
                await _api.AdminReactivatePromoCodeAsync(promo.Id);
            }
            // Any of the three actions reloads the list so the row shows its new active state, or
            // disappears after deletion.
            await LoadPromoAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Action failed", ex.Message, "OK");
        }
    }
}
