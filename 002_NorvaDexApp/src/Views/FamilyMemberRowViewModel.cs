using NorvaDex.App.Models;

namespace NorvaDex.App.Views;

/// <summary>
/// A human-readable formatting of one Family-plan member's join date/paused state, already computed
/// for display so <c>AccountPage</c>'s family member template doesn't do any (culture-sensitive) string work
/// on its own.
/// </summary>
public class FamilyMemberRowViewModel
{
    /// <summary>
    /// All values are copied once here; a later change to the entry is not reflected until a new
    /// row is built.
    /// </summary>
    public FamilyMemberRowViewModel(FamilyMemberEntry source)
    {
        UserId = source.UserId;
        Email = source.Email;
        IsPaused = source.IsPaused;
        // The "d" format and LocalDateTime follow the device's current culture and time zone, so
        // the same JoinedAt can show a different calendar day on different devices.
        StatusLine = source.IsPaused
            ? $"Joined {source.JoinedAt.LocalDateTime:d} - paused"
            : $"Joined {source.JoinedAt.LocalDateTime:d}";
        // Text names the action the button will take, the opposite of the current state.
        PauseButtonText = source.IsPaused ? "Unpause" : "Pause";
    }

    public Guid UserId { get; }
    public string Email { get; }
    public bool IsPaused { get; }
    public string StatusLine { get; }
    public string PauseButtonText { get; }
}
