using NorvaDex.App.Views;

namespace NorvaDex.App;

/// <summary>
/// The signed-in app: ServersPage is its only item and pushes every other page itself.
/// </summary>
public class AppShell : Shell
{
    public AppShell(ServersPage serversPage)
    {
        Items.Add(new ShellContent { Content = serversPage });
    }
}
