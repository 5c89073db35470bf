/*
 * Nests a private, sealed ServerContext class inside the servers page.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    private sealed partial class ServerContext
    {
        /// <summary>
        /// Empty body: construction runs no logic of its own.
        /// </summary>
        public ServerContext()
        {
        }
    }
}
