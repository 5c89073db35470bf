/*
 * Builds row view models from hand-made server records and checks the display values they derive:
 * status colours and texts, summaries, load bands, and action text with its enabled state. The
 * helpers vary only the fields under test and fill the rest with fixed values. Several tests set
 * flags one after another on the same row, and each assertion reads the state left by the earlier
 * steps.
 */
using NorvaDex.App.Models;
using NorvaDex.App.Views;

namespace App.Pages.Tests;

/// <summary>The display rules the list pages' row models compute from a server row.</summary>
public class RowModelTests
{
    /// <summary>
    /// One fixed instant for every record, so the tests need to match only the text around the
    /// formatted times.
    /// </summary>
    private static readonly DateTimeOffset At = new(2025, 3, 5, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// replies sets how many reply entries the ticket carries; only their count reaches the
    /// summary.
    /// </summary>
    private static TicketDto Ticket(string status, int replies) => new(Guid.NewGuid(), "u@x.test", "Subj", "Msg", status, At,
        null, null, Enumerable.Range(0, replies).Select(_ => new TicketReplyDto(Guid.NewGuid(), null, true, "r", At)).ToList(), []);

    [Fact]
    public void TicketRow_highlights_only_Open_and_counts_replies()
    {
        // The status match is case-sensitive: "Open" gets the highlight colour, while "open" gets
        // the other colour.
        var open = new TicketRowViewModel(Ticket("Open", 1));
        Assert.Equal(Color.FromArgb("#2FD8A8"), open.StatusColor);
        Assert.EndsWith("· 1 reply", open.Summary);

        // Three replies take the plural "replies"; one reply above takes the singular.
        var closed = new TicketRowViewModel(Ticket("open", 3));
        Assert.Equal(Color.FromArgb("#77839B"), closed.StatusColor);
        Assert.EndsWith("· 3 replies", closed.Summary);
    }

    /// <summary>
    /// A fulfilled order also carries the "LA-1" that the fulfilled status appends; counter and
    /// location feed the counter-offer text and the summary.
    /// </summary>
    private static DedicatedServerOrderRow Order(bool fulfilled, string? counter, string? location = null) => new(Guid.NewGuid(), "a@x.test",
        location, At, fulfilled, null, fulfilled ? "LA-1" : null, null, null, null, null, null, counter, null, null);

    [Fact]
    public void DedicatedServerOrderRow_status_puts_fulfilment_before_counter_offer()
    {
        // Fulfilment wins even though a counter-offer is set.
        var fulfilled = new DedicatedServerOrderRowViewModel(Order(true, "Paris"));
        Assert.Equal("Fulfilled · LA-1", fulfilled.StatusText);
        Assert.Equal(Color.FromArgb("#2FD8A8"), fulfilled.StatusColor);

        var countered = new DedicatedServerOrderRowViewModel(Order(false, "Paris", "Tokyo"));
        Assert.Equal("Counter-offer sent: Paris", countered.StatusText);
        Assert.Equal("Wants: Tokyo", countered.Summary);
        Assert.Equal(Color.FromArgb("#6EA1FF"), countered.StatusColor);

        // With neither fulfilment nor a counter-offer the row shows Pending, and a null location
        // gives the no-preference summary.
        var pending = new DedicatedServerOrderRowViewModel(Order(false, null));
        Assert.Equal("Pending", pending.StatusText);
        Assert.Equal("No location preference given", pending.Summary);
    }

    [Fact]
    public void DeviceRow_status_prefers_live_then_last_connection_then_registration()
    {
        // Only the last two values vary: the live flag wins, then a last-connection time, and a
        // null one gives the "never connected" text.
        Assert.Equal("Connected now", new DeviceRowViewModel(new(Guid.NewGuid(), "LA", "10.0.0.2", At, At, true)).StatusLine);
        Assert.StartsWith("Last connected ", new DeviceRowViewModel(new(Guid.NewGuid(), "LA", "10.0.0.2", At, At, false)).StatusLine);
        Assert.EndsWith("never connected", new DeviceRowViewModel(new(Guid.NewGuid(), "LA", "10.0.0.2", At, null, false)).StatusLine);
    }

    /// <summary>
    /// A null load also leaves the load label null; any load gets the label "Busy", which LoadText
    /// shows before the percentage.
    /// </summary>
    private static ServerRowViewModel Server(bool accessible = true, int? load = null, string tier = "HighSpeed", bool dedicated = false,
        string? sharedBy = null) => new(new ServerListItem(Guid.NewGuid(), "LA", "US", "Online", tier, accessible, "127.0.0.1",
        dedicated, true, load, load is null ? null : "Busy", sharedBy));

    [Fact]
    public void ServerRow_action_follows_lock_busy_and_other_connection()
    {
        // An inaccessible row stays Locked and disabled even when marked connected.
        var locked = Server(accessible: false);
        locked.IsConnected = true;
        Assert.Equal(("Locked", false), (locked.ActionText, locked.IsActionEnabled));

        // The flags accumulate: another connection gives a disabled Connect, busy gives an enabled
        // Cancel, busy and connected give a disabled Disconnecting…, and connected and idle give
        // an enabled Disconnect.
        var row = Server();
        row.OtherServerConnected = true;
        Assert.Equal(("Connect", false), (row.ActionText, row.IsActionEnabled));
        row.IsBusy = true;
        Assert.Equal(("Cancel", true), (row.ActionText, row.IsActionEnabled));
        row.IsConnected = true;
        Assert.Equal(("Disconnecting…", false), (row.ActionText, row.IsActionEnabled));
        row.IsBusy = false;
        Assert.Equal(("Disconnect", true), (row.ActionText, row.IsActionEnabled));
    }

    [Fact]
    public void ServerRow_load_bands_tier_names_and_state_line()
    {
        // Null and 39 share a colour, while 40 and 75 each get another, so the lowest band ends
        // below 40.
        static Color Load(int? pct) => ((SolidColorBrush)Server(load: pct).LoadColor).Color;
        Assert.Equal(Color.FromArgb("#2FD8A8"), Load(null));
        Assert.Equal(Color.FromArgb("#2FD8A8"), Load(39));
        Assert.Equal(Color.FromArgb("#FFB450"), Load(40));
        Assert.Equal(Color.FromArgb("#E5735F"), Load(75));
        Assert.Equal("Busy · 75%", Server(load: 75).LoadText);

        // "Standard" is renamed, and an unknown tier passes through unchanged, lower case kept.
        Assert.Equal("Regular Speed", Server(tier: "Standard").DisplayTier);
        Assert.Equal("premium", Server(tier: "premium").DisplayTier);
        // A dedicated server with a sharer names that sharer; without one it reads as the user's
        // own.
        Assert.Equal("Online · Shared by o@x.test · P2P-friendly", Server(dedicated: true, sharedBy: "o@x.test").StateLine);
        Assert.Equal("Online · Your dedicated server · P2P-friendly", Server(dedicated: true).StateLine);
    }

    [Fact]
    public void ThirdPartyProxyRow_action_and_ping_label()
    {
        // The protocol is shown upper-cased, and a missing ping shows a dash.
        var row = new ThirdPartyProxyRowViewModel(new(Guid.NewGuid(), "acme", "Home", "socks5"));
        Assert.Equal(("SOCKS5", "—"), (row.ProtocolLabel, row.PingLabel));
        Assert.Equal("42ms", new ThirdPartyProxyRowViewModel(new(Guid.NewGuid(), "acme", "Home", "socks5", 42)).PingLabel);

        // Another connection disables the action until this row is busy; busy and connected
        // together disable it again.
        row.OtherConnected = true;
        Assert.False(row.IsActionEnabled);
        row.IsBusy = true;
        Assert.Equal(("Connecting…", true), (row.ActionText, row.IsActionEnabled));
        row.IsConnected = true;
        Assert.Equal(("Disconnecting…", false), (row.ActionText, row.IsActionEnabled));
    }

    [Fact]
    public void FlagRow_labels_known_keys_falls_back_to_the_key_and_reapplies_in_place()
    {
        // A known key gets its friendly name, and a null changed-by gives "Never changed".
        var known = new FlagRowViewModel(new("testmode", true, null, At));
        Assert.Equal(("Test mode", "Never changed", true), (known.DisplayName, known.UpdatedInfo, known.Enabled));

        var unknown = new FlagRowViewModel(new("brandnew", false, null, At));
        Assert.Equal(("brandnew", ""), (unknown.DisplayName, unknown.Description));

        // A rolled-back toggle: the row reads the server's value again and still tells its switch.
        var raised = new List<string?>();
        // Enabled is set before the handler is attached, so raised records only what Apply
        // changes.
        unknown.Enabled = true;
        unknown.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        unknown.Apply(new("brandnew", false, "admin@x.test", At));
        Assert.False(unknown.Enabled);
        Assert.Contains(nameof(FlagRowViewModel.Enabled), raised);
        Assert.StartsWith("Last changed ", unknown.UpdatedInfo);
        Assert.EndsWith(" by admin@x.test", unknown.UpdatedInfo);
    }

    // A limited, active code's summary and status are what A18 shows after creating one.
    [Fact]
    public void PromoCodeRow_summary_shows_expiry_and_deactivation()
    {
        // Invariant culture makes 500 cents read "$5.00"; the false flag adds " · deactivated" and
        // the Deactivated status.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var off = new PromoCodeRowViewModel(new(Guid.NewGuid(), "OLD", 500, 0, null, At, false));
        Assert.StartsWith("$5.00 · redeemed 0 · expires ", off.Summary);
        Assert.EndsWith(" · deactivated", off.Summary);
        Assert.Equal("Deactivated", off.StatusText);
    }
}
