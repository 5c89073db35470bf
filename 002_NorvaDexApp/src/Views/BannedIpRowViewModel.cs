using System;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// One row of the admin banned-IP list; the tap handler unbans <see cref="Source"/>.
/// </summary>
public class BannedIpRowViewModel
{
    public BannedIpRowViewModel(BannedIpRow source)
    {
        Source = source;
        IpAddress = source.IpAddress;
        Summary = $"Banned {source.BannedAt.LocalDateTime:MMM d, yyyy}"
                + (source.BannedByEmail is { } by ? $" by {by}" : "")
                + (string.IsNullOrWhiteSpace(source.Reason) ? "" : $" · {source.Reason}");
    }

    public BannedIpRow Source { get; }
    public string IpAddress { get; }
    public string Summary { get; }
}
