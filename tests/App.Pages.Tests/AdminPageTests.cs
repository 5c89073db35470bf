/*
 * Drives AdminPage without a screen. Each test opens the page with a role and queues answers for
 * the prompts that DialogHost intercepts. It then raises the page's handlers by name and reads the
 * requests captured by the shared RecordingBackend. Because that backend is shared, the promo
 * tests count POSTs before acting and compare the counts after. The role test gets a unique path
 * from a new Guid, so it can expect exactly one request.
 */
using System.Text.Json;
using NorvaDex.App.Models;
using NorvaDex.App.Services;
using NorvaDex.App.Views;

namespace App.Pages.Tests;

public class AdminPageTests
{
    private const string PromoPath = "/api/admin/promo-codes";
    private readonly RecordingBackend _backend = RecordingBackend.Shared;

    public AdminPageTests()
    {
        MauiTestHost.Start();
        RecordingBackend.UseMemorySecureStorage();
    }

    /// <summary>
    /// The answers are used in the order the page asks for them: code, dollar amount, max
    /// redemptions.
    /// </summary>
    private static (AdminPage Page, DialogHost Dialogs) Open(string myRole, params string[] answers)
    {
        var page = new AdminPage(new ApiClient(new SecureStore()), myRole);
        var dialogs = DialogHost.Show(page);
        foreach (var answer in answers) dialogs.Answers.Enqueue(answer);
        return (page, dialogs);
    }

    /// <summary>
    /// Dollars arrive in cents: "4.99" gives 499 and "0.29" gives 29. A blank code or a blank max
    /// goes up as null, and " SPRING " is sent trimmed as "SPRING".
    /// </summary>
    [Theory]
    [InlineData("", "4.99", " ", null, 499, null)]
    [InlineData(" SPRING ", "0.29", "5", "SPRING", 29, 5)]
    public async Task New_promo_code_goes_up_in_cents_with_its_max_redemptions(
        string code, string dollars, string max, string? sentCode, int cents, int? sentMax)
    {
        var before = _backend.Sent("POST", PromoPath).Length;
        var (page, _) = Open("Admin", code, dollars, max);
        DialogHost.Raise(page, "OnCreatePromoClicked", null, EventArgs.Empty);

        await DialogHost.Until(() => _backend.Sent("POST", PromoPath).Length == before + 1);
        var body = JsonDocument.Parse(_backend.Sent("POST", PromoPath)[^1].Body).RootElement;
        Assert.Equal(sentCode, body.GetProperty("code").GetString());
        Assert.Equal(cents, body.GetProperty("amountCents").GetInt32());
        // maxRedemptions is compared as null when JSON null and as an int otherwise, so one
        // assertion covers both rows.
        Assert.Equal(sentMax, body.GetProperty("maxRedemptions").ValueKind == JsonValueKind.Null ? null : body.GetProperty("maxRedemptions").GetInt32());
        Assert.Equal(JsonValueKind.Null, body.GetProperty("expiresAt").ValueKind);
    }

    /// <summary>
    /// A zero dollar amount and a max of zero are each refused with their own alert.
    /// </summary>
    [Theory]
    [InlineData("0", "5", "Enter a valid dollar amount.")]
    [InlineData("4.99", "0", "Max redemptions must be a whole number of at least 1.")]
    public async Task Promo_code_with_a_bad_amount_or_max_is_refused_and_not_sent(string dollars, string max, string alert)
    {
        var before = _backend.Sent("POST", PromoPath).Length;
        var (page, dialogs) = Open("Admin", "CODE", dollars, max);
        DialogHost.Raise(page, "OnCreatePromoClicked", null, EventArgs.Empty);

        // The POST count is checked only after the alert appears, because the alert shows the
        // handler has finished.
        await DialogHost.Until(() => dialogs.Alerts.Count == 1);
        Assert.Equal(alert, dialogs.Alerts[0]);
        Assert.Equal(before, _backend.Sent("POST", PromoPath).Length);
    }

    [Theory]
    [InlineData("Admin", false, new[] { "User", "Support" })]
    [InlineData("Owner", true, new[] { "User", "Support", "Admin", "Owner" })]
    public async Task Only_an_owner_can_delete_users_or_hand_out_admin_and_owner(string myRole, bool canDelete, string[] roles)
    {
        // Only the row's Id matters here, since it forms the role path being checked.
        var user = new AdminUserRow(Guid.NewGuid(), "u@example.com", "U", "Ser", "Free", "User", false, "", "",
            DateTimeOffset.UtcNow, 0, null, "");
        var (page, dialogs) = Open(myRole, "Change role", "Support");
        DialogHost.Raise(page, "OnUserTapped", null, new TappedEventArgs(new AdminUserRowViewModel(user)));

        await DialogHost.Until(() => _backend.Sent("POST", $"/api/admin/users/{user.Id}/role").Length == 1);
        // The first sheet is the user's action menu and the second is the role picker. An Admin is
        // offered only User and Support.
        Assert.Equal(canDelete, dialogs.Sheets[0].Contains("Delete"));
        Assert.Equal(roles, dialogs.Sheets[1]);
        Assert.Contains("\"Support\"", _backend.Sent("POST", $"/api/admin/users/{user.Id}/role")[0].Body);
    }
}
