/*
 * Nests a private sealed partial class in the account page with a parameterless constructor.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    private sealed partial class bw
    {
        /// <summary>
        /// Its body runs no statements.
        /// </summary>
        public bw()
        {
        }
    }
}
