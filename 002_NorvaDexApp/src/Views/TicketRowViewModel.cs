/*
 * Wraps a ticket as a read-only display row, copying its fields once and precomputing a status
 * color and summary text.
 */
using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

public class TicketRowViewModel
{
    public TicketRowViewModel(TicketDto source)
    {
        Source = source;
        Id = source.Id;
        Subject = source.Subject;
        Status = source.Status;
        // Only the exact status "Open" gets the accent color; any other value, null included, gets
        // the gray.
        StatusColor = source.Status is "Open"
            ? Color.FromArgb("#2FD8A8")
            : Color.FromArgb("#77839B");
        // One reply gives "1 reply"; zero or two give "0 replies" or "2 replies".
        Summary = $"{source.CreatedAt.LocalDateTime:MMM d} · {source.Replies.Count} repl{(source.Replies.Count == 1 ? "y" : "ies")}";
    }

    public TicketDto Source { get; }
    public Guid Id { get; }
    public string Subject { get; }
    public string Status { get; }
    public Color StatusColor { get; }
    public string Summary { get; }
}
