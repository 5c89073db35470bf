using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// Per-row view model for the Servers page. Adds the row-specific bits the
/// <see cref="ServerListItem"/> doesn't carry: the live ping reading and the
/// per-row Connected / Disconnecting state that drives the action button.
/// </summary>
public class ServerRowViewModel : INotifyPropertyChanged
{
    private string _pingText;
    private bool _isConnected;
    private bool _otherServerConnected;
    private bool _isBusy;

    public ServerRowViewModel(ServerListItem source)
    {
        Id = source.Id;
        Name = source.Name;
        Host = source.Host;
        Tier = source.Tier;
        // Tier values other than the two known ones are shown unchanged.
        DisplayTier = source.Tier switch
        {
            "HighSpeed" => "High Speed",
            "Standard"  => "Regular Speed",
            _           => source.Tier
        };
        IsDedicated = source.IsDedicated;
        IsP2PFriendly = source.IsP2PFriendly;

        // Compose the info line shown under the server name.
        // Order: state → ownership/share status → P2P flag if set.
        // Each segment is optional and joined with " · ".
        var parts = new[]
        {
            source.State is { Length: > 0 } s ? s : null,
            source.IsDedicated
                ? source.SharedByFamilyOwnerEmail is { } owner
                    ? $"Shared by {owner}"
                    : source.TestOwnerEmail is { } test
                        ? $"Testing: {test}'s server"
                        : "Your dedicated server"
                : null,
            source.IsP2PFriendly ? "P2P-friendly" : null,
        };
        // Null segments are dropped, so a row with no state that is neither dedicated nor
        // P2P-friendly gets an empty line.
        StateLine = string.Join(" · ", parts.Where(s => s is not null));

        Accessible = source.Accessible;

        // Live load reading — green when no reading is available, otherwise
        // a green/amber/red band by percent.
        LoadText = source.LoadLabel is { } label
            ? $"{label} · {source.LoadPercent}%"
            : null;
        LoadTextVisible = source.LoadLabel is not null;
        // No percent or 0–39 is green, 40–74 amber, and 75 and up red. For example, 39 gives
        // green, 40 amber and 75 red.
        LoadColor = new SolidColorBrush(source.LoadPercent is not { } pct ? Color.FromArgb("#2FD8A8") :  // green
                                        pct < 40 ? Color.FromArgb("#2FD8A8") :                             // green
                                        pct < 75 ? Color.FromArgb("#FFB450") :                             // warning
                                                   Color.FromArgb("#E5735F"));                              // red

        // Tier badge — green for High Speed, blue otherwise.
        TierColor = new SolidColorBrush(source.Tier == "HighSpeed"
            ? Color.FromArgb("#2FD8A8")
            : Color.FromArgb("#6EA1FF"));

        // Placeholder shown until MeasurePingAsync completes.
        _pingText = "Ping: …";
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Host { get; }
    public string Tier { get; }            // "HighSpeed" | "Standard"
    public string DisplayTier { get; }
    public bool IsDedicated { get; }
    public bool IsP2PFriendly { get; }
    public string StateLine { get; }
    public bool Accessible { get; }
    public string LoadText { get; }
    public bool LoadTextVisible { get; }
    public Brush LoadColor { get; }
    public Brush TierColor { get; }

    public string PingText
    {
        get => _pingText;
        set { _pingText = value; OnPropertyChanged(); }
    }

    public int? PingMs { get; private set; }

    /// <summary>
    /// Sends one ICMP ping to the server's host and stores the round-trip time.
    /// </summary>
    public async Task MeasurePingAsync()
    {
        try
        {
            using var ping = new Ping();
            // Waits at most 2000 ms, and a timeout comes back as a non-success status rather than
            // an exception.
            var reply = await ping.SendPingAsync(Host, timeout: 2000);
            if (reply.Status == IPStatus.Success)
            {
                PingMs = (int)reply.RoundtripTime;
                PingText = $"Ping: {PingMs}ms";
            }
            else
            {
                PingMs = null;
                PingText = "Ping: unavailable";
            }
        }
        catch
        {
            // Any exception, such as a host that cannot be resolved, ends in the same unavailable
            // text as a failed reply instead of reaching the caller.
            PingMs = null;
            PingText = "Ping: unavailable";
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        // ActionText and IsActionEnabled are both computed from this flag, so their bindings must
        // be told to re-read too.
        set { _isConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(ActionText)); OnPropertyChanged(nameof(IsActionEnabled)); }
    }

    /// <summary>True when a DIFFERENT server row is currently connected.
    /// Drives the per-row Connect-button disable logic.</summary>
    public bool OtherServerConnected
    {
        get => _otherServerConnected;
        // Only IsActionEnabled is re-raised, since ActionText never reads this flag. A connected
        // row stays enabled whatever this holds.
        set { _otherServerConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsActionEnabled)); }
    }

    /// <summary>True while this row is mid-connect OR mid-disconnect.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // Re-raises both computed properties. While busy, a connected row is running a disconnect
        // and is disabled, and an unconnected row has a pending connect and stays enabled as
        // Cancel.
        set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(ActionText)); OnPropertyChanged(nameof(IsActionEnabled)); }
    }

    /// <summary>
    /// Accessible is checked first, so a locked row shows "Locked" whatever its busy or connected
    /// state.
    /// </summary>
    public string ActionText => !Accessible ? "Locked"
                              : IsBusy        ? (IsConnected ? "Disconnecting…" : "Cancel")
                              : IsConnected   ? "Disconnect"
                              : "Connect";

    /// <summary>Connect button is disabled while a different server is
    /// holding the tunnel. While busy, only a pending connect can be
    /// cancelled; a running disconnect cannot be pressed again.</summary>
    public bool IsActionEnabled => Accessible && (IsBusy ? !IsConnected : IsConnected || !OtherServerConnected);

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
