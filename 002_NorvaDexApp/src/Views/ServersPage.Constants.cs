using Microsoft.Maui.ApplicationModel;
using NorvaDex.App.Models;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    /// <summary>
    /// Only checks with these exact names offer a fix; matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> FixableCheckNames = new()
    {
        "VPN tunnel",
        "DNS resolution",
        "Ad/tracker blocking"
    };
    /// <summary>
    /// Network change events inside this window after a connect attempt are ignored, so the
    /// reconnect itself does not retrigger reconnecting.
    /// </summary>
    private static readonly TimeSpan NetworkChangeSuppressionWindow = TimeSpan.FromSeconds(12);

    private readonly record struct ConnectAttemptOutcome(bool Success, bool Canceled, string? Error = null);

    /// <summary>
    /// The fastest-server pick prefers servers under this ping; it matches the diagnostics'
    /// "quite high" band (ConnectionDiagnosticsService, path to server).
    /// </summary>
    private const int HighPingThresholdMs = 250;
}
