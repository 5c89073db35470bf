using System;
using Microsoft.Maui.Graphics;
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// One row of the admin users list, flattened into display strings; the tap handler acts on
/// <see cref="Source"/>.
/// </summary>
public class AdminUserRowViewModel
{
    public AdminUserRowViewModel(AdminUserRow source)
    {
        Source = source;
        Email = source.Email;
        // Balance is whole cents, so 1999 shows as $19.99.
        Summary = $"{source.Role} · {source.Tier} · ${source.BalanceCents / 100.0:0.00}"
                + (source.LastLoginAt is DateTimeOffset seen ? $" · last login {seen.LocalDateTime:MMM d, yyyy}" : " · never logged in");
        StatusText = source.IsSuspended ? "Suspended" : "Active";
        // Same palette as the order rows: Rust for suspended, Green for active.
        StatusColor = source.IsSuspended
            ? Color.FromArgb("#E5735F")
            : Color.FromArgb("#2FD8A8");
    }

    public AdminUserRow Source { get; }
    public string Email { get; }
    public string Summary { get; }
    public string StatusText { get; }
    public Color StatusColor { get; }
}
