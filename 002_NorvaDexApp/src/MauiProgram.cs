using NorvaDex.App.Services;
using NorvaDex.App.Views;

namespace NorvaDex.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // One of each for the app's lifetime: the session, tunnel and network state they hold is
        // shared by every page.
        builder.Services.AddSingleton<SecureStore>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<UpdateChecker>();
        builder.Services.AddSingleton<TunnelManager>();
        builder.Services.AddSingleton<SpeedTestService>();
        builder.Services.AddSingleton<ConnectionDiagnosticsService>();
        builder.Services.AddSingleton<NetworkMonitorService>();
        builder.Services.AddSingleton<NetworkSafetyMonitor>();

        // The pages taken from the container. A new one each time, so a sign-in after a log-out
        // starts from fresh pages.
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<SignupPage>();
        builder.Services.AddTransient<TermsGatePage>();
        builder.Services.AddTransient<ServersPage>();
        builder.Services.AddTransient<AppShell>();

        return builder.Build();
    }
}
