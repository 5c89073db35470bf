using NorvaDex.App.Services;
using NorvaDex.App.Views;

namespace App.Pages.Tests;

public class SettingsPageTests
{
    private readonly SecureStore _store;
    private readonly SettingsPage _page;

    public SettingsPageTests()
    {
        MauiTestHost.Start();
        RecordingBackend.UseMemorySecureStorage();
        _store = new SecureStore();
        _page = new SettingsPage(_store, new ApiClient(_store));
    }

    [Fact]
    public async Task Schedule_days_and_times_are_stored_as_the_main_screen_reads_them()
    {
        await _store.SetScheduleEnabledAsync(false);
        await _store.SetScheduledDaysAsync("");
        await _store.SetScheduledConnectTimeAsync("");
        DialogHost.Appear(_page);
        await DialogHost.Until(() => DialogHost.Field<bool>(_page, "_loaded"));

        var days = DialogHost.Field<HorizontalStackLayout>(_page, "ScheduleDaysRow");
        ((Button)days.Children[(int)DayOfWeek.Monday]).SendClicked();
        ((Button)days.Children[(int)DayOfWeek.Wednesday]).SendClicked();
        DialogHost.Field<Switch>(_page, "ScheduleSwitch").IsToggled = true;
        DialogHost.Field<TimePicker>(_page, "ScheduleDisconnectTimePicker").Time = new TimeSpan(23, 30, 0);

        await DialogHost.Until(() => _store.GetScheduledDisconnectTimeAsync().Result == "23:30");
        Assert.True(await _store.GetScheduleEnabledAsync());
        // Turning the schedule on stores the connect time the picker shows, in the main screen's "HH:mm".
        Assert.Equal("09:00", await _store.GetScheduledConnectTimeAsync());
        // ServersPage.CheckScheduleAsync reads the days as DayOfWeek numbers.
        var stored = (await _store.GetScheduledDaysAsync())!.Split(',').Select(int.Parse).Order();
        Assert.Equal([(int)DayOfWeek.Monday, (int)DayOfWeek.Wednesday], stored);

        // Appearing again keeps the one row of seven day buttons the handlers index (the schedule
        // loads from the store before the page's first await on the network).
        DialogHost.Appear(_page);
        Assert.Equal(7, days.Children.Count);
    }

    // A list with an entry that is no CIDR is refused and the stored one kept: A12 drives that.
    [Fact]
    public async Task Split_tunnel_list_saved_empty_clears_the_stored_one()
    {
        await _store.SetSplitTunnelExclusionsAsync("kept");
        DialogHost.Field<Entry>(_page, "SplitTunnelEntry").Text = "";
        var section = DialogHost.Field<VerticalStackLayout>(_page, "CidrSplitTunnelSection");
        ((Button)((Grid)section.Children[2]).Children[1]).SendClicked();

        var statusLabel = DialogHost.Field<Label>(_page, "SplitTunnelStatus");
        await DialogHost.Until(() => statusLabel.Text == "Cleared - no IPs excluded.");
        Assert.Equal("", await _store.GetSplitTunnelExclusionsAsync());
    }
}
