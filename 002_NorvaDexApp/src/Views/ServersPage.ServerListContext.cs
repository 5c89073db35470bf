/*
 * Declares an empty private sealed class nested in the partial ServersPage.
 */
namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    private sealed class ServerListContext
    {
        public ServerListContext()
        {
        }
    }
}
