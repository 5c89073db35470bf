// Stands in for Mono.Android's Android.Content.IntentFilter: the actions a registered receiver hears.
namespace Android.Content;

public class IntentFilter(string action) : Java.Lang.Object
{
    public bool HasAction(string? action) => action == Action;

    private string Action { get; } = action;
}
