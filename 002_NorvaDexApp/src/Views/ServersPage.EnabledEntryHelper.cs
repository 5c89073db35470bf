/*
 * Wraps a string in a tuple whose flag element is always true.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    private sealed partial class EnabledEntryHelper
    {
        private static (string, bool) ToEnabledEntry(string value)
        {
            // The value passes through unchanged, even when null or empty.
            return (value, true);
        }
    }
}
