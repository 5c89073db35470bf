using System.Reflection;
using NorvaDex.App.Models;
using NorvaDex.App.Views;
using Xunit;

namespace App.Pages.Tests;

[Collection("NorvaDex app")]
public class ServersPageTests
{
    private static ServerRowViewModel Row(string name, string host, bool accessible) =>
        new(new ServerListItem(Guid.NewGuid(), name, "eu", "online", "HighSpeed", accessible, host, false, false, 10, "Low"));

    private static void Call(object page, string method, params object?[] args) =>
        typeof(ServersPage).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, args);

    [Fact]
    public async Task FastestServerConnectsToTheReachableOneThenFailsOverToTheOtherAccessibleOne()
    {
        var page = StartedApp.Page<ServersPage>();
        // "" can't be pinged, so Dead has no ping; Locked is not accessible to this plan.
        var near = Row("Near", "127.0.0.1", true);
        var dead = Row("Dead", "", true);
        var locked = Row("Locked", "127.0.0.1", false);
        typeof(ServersPage).GetField("_rows", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(page, new List<ServerRowViewModel> { dead, locked, near });

        var status = page.FindByName<Label>("StatusLabel");
        var seen = new List<string>();
        status.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Label.Text)) lock (seen) seen.Add(status.Text); };

        // No device key pair exists yet, so every attempt fails; the page then settles on
        // "Not connected" and waits on its "Connect failed" alert.
        Call(page, "OnFastestServerClicked", null, EventArgs.Empty);
        await DialogHost.Until(() => { lock (seen) return seen.Contains("Not connected"); });

        lock (seen)
            Assert.Equal(["Connecting to Near…", "Connecting to Dead…", "Not connected"], seen);
        Assert.False(near.IsBusy || dead.IsBusy || near.IsConnected);
    }

    [Fact]
    public void PlanCardTextsFollowTheTierAndBalance()
    {
        Assert.Equal("Pay Per Usage", ServersPage.FormatTierName("PayPerUse"));
        Assert.Equal("Free Trial", ServersPage.FormatTierName("FreeTrial"));
        Assert.Equal("Plus", ServersPage.FormatTierName("Plus"));
        // 250 cents at 5 cents a minute; minutes are floored, hours split out past 60.
        Assert.Equal("≈ 50 min left", ServersPage.FormatMinutesEstimate(250 / 5.0));
        Assert.Equal("≈ 2h 5m left", ServersPage.FormatMinutesEstimate(125.7));
        Assert.Equal("Less than 1 min of high-speed time left", ServersPage.FormatMinutesEstimate(0.9));
    }
}
