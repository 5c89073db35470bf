using Microsoft.Maui.Controls;
using System;
using NorvaDex.App.Models;
using NorvaDex.App.ViewModels;

namespace NorvaDex.App.Views;

public partial class AdminPage : ContentPage
{
    public AdminPage()
    {
        InitializeComponent();
    }

    private async void OnOrderTapped(object? sender, TappedEventArgs e)
    {
        // The tapped card's order arrives through CommandParameter; any other parameter or binding
        // context is ignored.
        if (e.Parameter is AdminOrder order && BindingContext is AdminViewModel viewModel)
            await viewModel.OpenOrderCommand.ExecuteAsync(order);
    }
}
