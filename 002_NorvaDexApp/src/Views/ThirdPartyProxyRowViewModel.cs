/*
 * Wraps a proxy item as a bindable row whose identity fields are copied once from the source,
 * while IsConnected, OtherConnected and IsBusy are set from outside. Each setter raises change
 * notices for itself and for whichever derived ActionText or IsActionEnabled depends on it, so
 * bound views refresh the button.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

public class ThirdPartyProxyRowViewModel : INotifyPropertyChanged
{
    public ThirdPartyProxyRowViewModel(ThirdPartyProxyItem source)
    {
        Id = source.Id;
        Label = source.Label;
        Provider = source.Provider;
        Protocol = source.Protocol;
        LastCheckLatencyMs = source.LastCheckLatencyMs;
    }

    public Guid Id { get; }
    public string Label { get; }
    public string Provider { get; }
    public string Protocol { get; }
    public string ProtocolLabel => Protocol.ToUpperInvariant();
    public int? LastCheckLatencyMs { get; }
    /// <summary>
    /// A null latency shows a dash; a latency of 42 shows "42ms".
    /// </summary>
    public string PingLabel => LastCheckLatencyMs is { } latencyMs ? $"{latencyMs}ms" : "—";

    bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            _isConnected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ActionText));
            OnPropertyChanged(nameof(IsActionEnabled));
        }
    }

    bool _otherConnected;
    public bool OtherConnected
    {
        get => _otherConnected;
        // Only IsActionEnabled is notified because ActionText does not read OtherConnected.
        set { _otherConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsActionEnabled)); }
    }

    bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(ActionText)); OnPropertyChanged(nameof(IsActionEnabled)); }
    }

    public string ActionText => IsBusy
        ? (IsConnected ? "Disconnecting…" : "Connecting…")
        : (IsConnected ? "Disconnect" : "Connect");

    /// <summary>
    /// Idle, a connected row can always disconnect, and an unconnected row is enabled only if no
    /// other row is connected; while busy, it is enabled only when not connected.
    /// </summary>
    public bool IsActionEnabled => IsBusy ? !IsConnected : (IsConnected || !OtherConnected);

    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
