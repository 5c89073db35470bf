/*
 * Downloads and installs an update as soon as the page appears, reporting progress on screen.
 * OnAppearing hands the checker two callbacks: one shows status text and hides the download bar
 * and label while the status mentions installing, the other draws throttled byte progress. Any
 * failure shows an alert and pops this page.
 */
using NorvaDex.App.Services;

namespace NorvaDex.App.Views;

public partial class UpdatingPage : ContentPage
{
    private readonly UpdateChecker _updateChecker;
    private readonly UpdateInfo _info;
    private const long ProgressThrottleMs = 150;
    /// <summary>
    /// Starting at -1 lets the first progress report through the throttle, since the tick count is
    /// normally far past 150 ms.
    /// </summary>
    private long _lastProgressUpdateMs = -1;

    public UpdatingPage(UpdateChecker updateChecker, UpdateInfo info)
    {
        InitializeComponent();
        _updateChecker = updateChecker;
        _info = info;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await _updateChecker.DownloadAndInstallAsync(_info,
                status =>
                {
                    StatusLabel.Text = status;
                    var isInstalling = status.Contains("Installing", StringComparison.OrdinalIgnoreCase)
                        || status.Contains("Opening installer", StringComparison.OrdinalIgnoreCase);
                    // Hide download bar/label once we're installing (indeterminate work)
                    DownloadProgressBar.IsVisible = !isInstalling;
                    ProgressLabel.IsVisible = !isInstalling;
                },
                progress =>
                {
                    // A finished download skips the throttle so the final figures are always
                    // drawn; otherwise reports at 0, 100 and 200 ms draw only the first and last,
                    // as 100 - 0 < 150.
                    var done = progress.TotalBytes is long t && progress.BytesRead >= t;
                    var now = Environment.TickCount64;
                    if (!done && (now - _lastProgressUpdateMs) < ProgressThrottleMs)
                        return;
                    _lastProgressUpdateMs = now;

                    var mbRead = progress.BytesRead / 1024.0 / 1024.0;
                    var mbPerSecond = progress.BytesPerSecond / 1024.0 / 1024.0;
                    // An unknown or zero total skips the fraction, avoiding a divide by zero;
                    // 52428800 of 104857600 bytes shows "50% — 50.0 / 100.0 MB".
                    if (progress.TotalBytes is long total && total > 0)
                    {
                        var fraction = (double)progress.BytesRead / total;
                        var mbTotal = total / 1024.0 / 1024.0;
                        DownloadProgressBar.Progress = fraction;
                        ProgressLabel.Text = $"{fraction:P0} — {mbRead:0.0} / {mbTotal:0.0} MB — {mbPerSecond:0.0} MB/s";
                    }
                    else
                    {
                        ProgressLabel.Text = $"{mbRead:0.0} MB downloaded — {mbPerSecond:0.0} MB/s";
                    }
                });
        }
        catch (Exception ex)
        {
            // Leaving the page after the alert returns the user to the previous screen.
            await DisplayAlert("Update failed", ex.Message, "OK");
            await Navigation.PopAsync();
        }
    }
}
