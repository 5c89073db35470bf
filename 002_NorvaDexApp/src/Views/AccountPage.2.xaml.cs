using Android.Views.InputMethods;
using Microsoft.Maui.Graphics;
using System.Net.Http.Json;
using System.Text.Json;
using NorvaDex.App.Models;
using NorvaDex.App.Services;
using Debug = System.Diagnostics.Debug;

namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    /// <summary>
    /// One row in the breach-screen result card.
    /// </summary>
    private record BreachRowViewModel(string Name, string Detail);
}
