using System;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// One row of the devices-page list: a <see cref="DeviceEntry"/> flattened
/// into plain display strings.
/// </summary>
public class DeviceRowViewModel
{
    public DeviceRowViewModel(DeviceEntry source)
    {
        Id = source.Id;
        ServerName = source.ServerName;
        // Precedence runs live connection, then last connection time, then registration date.
        StatusLine = source.CurrentlyConnected
            ? "Connected now"
            : source.LastConnectedAt is { } at
                ? $"Last connected {at.LocalDateTime:g}"
                : $"Registered {source.CreatedAt.LocalDateTime:d}, never connected";
        SubLine = $"Tunnel IP {source.AssignedIp}";
    }

    public Guid Id { get; }
    public string ServerName { get; }
    public string StatusLine { get; }
    public string SubLine { get; }
}
