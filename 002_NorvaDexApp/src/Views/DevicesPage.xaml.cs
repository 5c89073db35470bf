/*
 * Lists devices fetched through the API client and lets the user remove one after a confirmation
 * prompt. The list reloads every time the page appears, and again after each successful removal.
 * Errors from either call are shown as alerts instead of propagating.
 */
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class DevicesPage: ContentPage {
  readonly ApiClient _api;

  public DevicesPage(ApiClient api)
  {
    InitializeComponent();
    _api=api;
  }

  /// <summary>
  /// LoadAsync catches its own exceptions, so nothing escapes this async void handler.
  /// </summary>
  protected override async void OnAppearing()
  {
    base.OnAppearing();
    await LoadAsync();
  }

  async Task LoadAsync()
  {
    LoadingSpinner.IsRunning=true;
    LoadingSpinner.IsVisible=true;
    DevicesList.IsVisible=false;
    EmptyLabel.IsVisible=false;

    try
    {
      var rows=(await _api.GetDevicesAsync())
        .Select(d => new DeviceRowViewModel(d))
        .ToList();
      DevicesList.ItemsSource=rows;
      // After a successful load, exactly one of the list or the empty label is visible. After a
      // failure, both stay hidden.
      DevicesList.IsVisible=rows.Count>0;
      EmptyLabel.IsVisible=rows.Count==0;
    }
    catch(Exception ex)
    {
      await DisplayAlert("Couldn't load devices",ex.Message,"OK");
    }
    finally
    {
      LoadingSpinner.IsRunning=false;
      LoadingSpinner.IsVisible=false;
    }
  }

  async void OnRemoveClicked(object sender, EventArgs e)
  {
    // The button's binding context tells which device was clicked. A click from any other source
    // does nothing.
    if(sender is not Button btn || btn.BindingContext is not DeviceRowViewModel row)
    {
      return;
    }

    bool ok=await DisplayAlert(
      "Remove device?",
      $"This disconnects the device at {row.ServerName} immediately - it has to sign in again to reconnect.",
      "Remove",
      "Cancel");
    if(!ok)
    {
      return;
    }

    try
    {
      await _api.RemoveDeviceAsync(row.Id);
      // The reload runs only when the removal succeeds. A failure leaves the current list as it
      // is.
      await LoadAsync();
    }
    catch(Exception ex)
    {
      await DisplayAlert("Couldn't remove device",ex.Message,"OK");
    }
  }

  async void OnBackClicked(object sender,EventArgs e)
  {
    await Navigation.PopAsync();
  }
}
