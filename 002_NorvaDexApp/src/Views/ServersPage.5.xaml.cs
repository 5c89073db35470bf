using NorvaDex.App.ViewModels;

namespace NorvaDex.App.Views;

public partial class ServersPage : ContentPage
{
    public ServersPage(ServersViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    private async void OnServerSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is ServerItemViewModel server &&
            BindingContext is ServersViewModel viewModel)
        {
            // Selection is cleared afterwards so the same server can be picked again; the
            // resulting empty-selection event fails the check above.
            await viewModel.SelectServerCommand.ExecuteAsync(server);
            ((CollectionView)sender!).SelectedItem = null;
        }
    }
}
