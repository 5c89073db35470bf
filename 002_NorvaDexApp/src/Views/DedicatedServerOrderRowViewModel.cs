/*
 * Turns one dedicated-server order into read-only display values. Every value is computed once, in
 * the constructor, and the original order stays reachable through Source.
 */
using System;
using Microsoft.Maui.Graphics;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// One pending-or-fulfilled row on the admin dedicated-server-orders page,
/// flattened into plain display strings.
/// </summary>
public class DedicatedServerOrderRowViewModel
{
    public DedicatedServerOrderRowViewModel(DedicatedServerOrderRow source)
    {
        Source = source;
        UserId = source.UserId;
        Email = source.Email;
        IsFulfilled = source.IsFulfilled;
        Summary = source.PreferredLocation is { } loc
            ? $"Wants: {loc}"
            : "No location preference given";
        // A fulfilled order shows its server name and ignores any counter-offer. An unfulfilled
        // order shows the counter-offer location if one is set, and otherwise shows Pending.
        StatusText = source.IsFulfilled
            ? $"Fulfilled · {source.ServerName}"
            : (source.CounterOfferLocation is { } counter
                ? $"Counter-offer sent: {counter}"
                : "Pending");
        // Only two colours exist: one for fulfilled orders and one for every unfulfilled order,
        // including counter-offered ones.
        StatusColor = source.IsFulfilled
            ? Color.FromArgb("#2FD8A8")
            : Color.FromArgb("#6EA1FF");
    }

    public DedicatedServerOrderRow Source { get; }
    public Guid UserId { get; }
    public string Email { get; }
    public bool IsFulfilled { get; }
    public string Summary { get; }
    public string StatusText { get; }
    public Color StatusColor { get; }
}
