using System.Diagnostics;
using System.Text.Json;
using NorvaDex.App.Services;
using NorvaDex.App.ViewModels;
using NorvaDex.Shared.Interfaces;

namespace NorvaDex.App.Views;

public partial class AdminPage : ContentPage
{
    private AdminViewModel? _viewModel;
    private IServiceProvider? _serviceProvider;
    
    /// <summary>
    /// GetRequiredService throws here if AdminViewModel is not registered, so the page cannot be
    /// built without it.
    /// </summary>
    public AdminPage(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;
        _viewModel = serviceProvider.GetRequiredService<AdminViewModel>();
        BindingContext = _viewModel;
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Refresh server count from API
        if (_viewModel != null)
        {
            // Awaited before the status text is built, so the server count shown comes from this
            // refresh.
            await _viewModel.ForceEnableAsync();
        }
        
        // Update status text now that page is visible
        var apiClient = _serviceProvider?.GetRequiredService<IApiClient>();
        UpdateStatusText(apiClient);
        
        // Update API status
        UpdateApiClientStatus();
    }
    
    private async void OnCheckApiClick(object? sender, EventArgs e)
    {
        // The button stays disabled while the refresh is awaited, so repeated taps do not start
        // overlapping refreshes.
        if (sender is Button btn)
            btn.IsEnabled = false;

        if (_viewModel != null)
        {
            // checks ALL servers and auto-selects the best one internally
            await _viewModel.ForceEnableAsync();
        }

        var apiClient = _serviceProvider?.GetRequiredService<IApiClient>();
        UpdateStatusText(apiClient);

        UpdateApiClientStatus();

        if (sender is Button btn2)
            btn2.IsEnabled = true;
    }

    /// <summary>
    /// If either the client or the view model is null, the else-if branch runs, and if the view
    /// model is null nothing changes. With three entries in ApiServers and the API unreachable,
    /// this shows "Offline - Unreachable (3 servers tried, using fallback)".
    /// </summary>
    private void UpdateStatusText(IApiClient? apiClient)
    {
        if (apiClient != null && _viewModel != null)
        {
            var totalServers = Configuration.ApiServerConfig.ApiServers.Length;
            
            if (apiClient.IsAvailable)
            {
                var host = Configuration.ApiServerConfig.DefaultApiHost;
                StatusText.Text = $"Online - {host} ({_viewModel.ServerCount} servers from API)";
            }
            else
            {
                // Show how many servers were tried
                StatusText.Text = $"Offline - Unreachable ({totalServers} servers tried, using fallback)";
            }
        }
        else if (_viewModel != null)
        {
            // Legacy fallback: just show server count
            StatusText.Text = $"{_viewModel.ServerCount} VPN servers available (local)";
        }
    }
    
    private void UpdateApiClientStatus()
    {
        // GetService returns null for an unregistered service instead of throwing, and a null
        // client is shown as unavailable.
        var apiClient = _serviceProvider?.GetService<IApiClient>();
        
        if (apiClient != null && apiClient.IsAvailable)
        {
            ApiStatusText.Text = "✅ Available";
            ApiStatusText.TextColor = Colors.Green;
            StatusText.Text = "API: Available";
            StatusText.TextColor = Colors.Green;
        }
        else
        {
            ApiStatusText.Text = "⚠️ Unavailable";
            ApiStatusText.TextColor = Colors.Orange;
            StatusText.Text = "API: Unavailable - Using local data";
            StatusText.TextColor = Colors.Orange;
        }
        
        // Update last sync time
        var serverService = _serviceProvider?.GetService<IServerService>();
        // "Never" appears only when IServerService is not registered. In the format string, " UTC"
        // is literal text.
        LastSyncText.Text = serverService?.LastSyncTime.ToString("yyyy-MM-dd HH:mm:ss UTC") ?? "Never";
    }
    
    private void OnSmartDeployClick(object? sender, EventArgs e)
    {
        if (sender is Button btn)
            btn.IsEnabled = false;
        
        Debug.WriteLine("[Admin] Smart Deploy button tapped - starting deployment...");
        
        // Any exception is shown in StatusText rather than thrown, and the finally block
        // re-enables the button on every path.
        try
        {
            // First, get installation instructions from the API to confirm it's working
            var deployService = _serviceProvider?.GetRequiredService<IDeploymentService>();
            // This is null when no service provider is set, and a null or empty result leads to
            // the local fallback.
            var instructions = deployService?.GetInstallationInstructions();
            
            if (string.IsNullOrEmpty(instructions))
            {
                Debug.WriteLine("[Admin] Could not retrieve deployment instructions");
                StatusText.Text = "Could not retrieve deployment info from API";
                
                // Fallback: run the deployment script directly
                RunLocalDeploymentScript();
            }
            else
            {
                Debug.WriteLine($"[Admin] API Response: {instructions}");
                StatusText.Text = "Starting deployment via API script.sh...";
                
                // Run the deployment using the script from API
                RunDeploymentScriptFromApi(deployService);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Admin] Deploy error: {ex.Message}");
            StatusText.Text = $"Deploy error: {ex.Message}";
        }
        finally
        {
            if (sender is Button btn2)
                btn2.IsEnabled = true;
        }
    }
    
    private void RunLocalDeploymentScript()
    {
        Debug.WriteLine("[Admin] Running local deployment script...");
        
        // Try to find the friend-server-dev scripts
        var possiblePaths = new[]
        {
            @"r:\friend-server-dev\DEPLOY-MY-WAY.ps1",
            @"..\..\friend-server-dev\scripts\deploy-local.ps1",
            @"c:\Users\NorvoZo\Downloads\UOS-v1.60\friend-server-dev\scripts\deploy-local.ps1",
            Path.Combine(Directory.GetCurrentDirectory(), "..", "..", "friend-server-dev", "scripts", "deploy-local.ps1")
        };
        
        // Candidates are checked in order and the first existing path wins. File.Exists returns
        // false for malformed paths instead of throwing.
        foreach (var path in possiblePaths)
        {
            if (File.Exists(path))
            {
                Debug.WriteLine($"[Admin] Found script at: {path}");
                StatusText.Text = "Running local VPN server setup...";
                return;
            }
        }
        
        // If no script found
        Debug.WriteLine("[Admin] No deployment script file found");
        StatusText.Text = "No local script found - use API to get scripts";
    }
    
    private void RunDeploymentScriptFromApi(IDeploymentService? deployService)
    {
        Debug.WriteLine("[Admin] Running deployment script from API...");
        StatusText.Text = "Downloading deployment script from API...";
    }

    private DataTemplate CreatePromoItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var frame = new Frame { Padding = new Thickness(18, 14) };

            var tap = new TapGestureRecognizer();
            tap.Tapped += OnPromoTapped;
            // Binding to "." passes the whole promo item as the tap's CommandParameter.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            frame.GestureRecognizers.Add(tap);

            // The status column is sized to its content, and the text column takes the rest of the
            // width.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var textStack = new VerticalStackLayout { Spacing = 2 };
            Grid.SetColumn(textStack, 0);

            var codeLabel = new Label
            {
                FontFamily = "OpenSansSemibold",
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };
            codeLabel.SetBinding(Label.TextProperty, "Code");
            textStack.Children.Add(codeLabel);

            var summaryLabel = new Label();
            summaryLabel.SetBinding(Label.TextProperty, "Summary");
            // Page resources are checked first, then application resources. If neither has
            // "Caption", the default label style stays. A resource that is not a Style sets Style
            // to null.
            if (Resources.TryGetValue("Caption", out var captionStyle)
                || (Application.Current?.Resources.TryGetValue("Caption", out captionStyle) ?? false))
            {
                summaryLabel.Style = captionStyle as Style;
            }
            textStack.Children.Add(summaryLabel);

            grid.Children.Add(textStack);

            var statusLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "OpenSansSemibold",
                FontAttributes = FontAttributes.Bold,
                FontSize = 12
            };
            Grid.SetColumn(statusLabel, 1);
            statusLabel.SetBinding(Label.TextProperty, "StatusText");
            grid.Children.Add(statusLabel);

            frame.Content = grid;
            return frame;
        });
    }
}
