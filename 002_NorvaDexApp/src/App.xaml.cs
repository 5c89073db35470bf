using NorvaDex.App.Views;

namespace NorvaDex.App;

public partial class App : Application
{
    /// <summary>
    /// The MAUI container. Pages swap the window's root page themselves (log in, log out), so they
    /// fetch LoginPage/AppShell from here rather than through their constructors.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public App(IServiceProvider services)
    {
        Services = services;
        InitializeComponent();
    }

    // LoginPage itself moves on to AppShell when a stored session is still valid.
    protected override Window CreateWindow(IActivationState? activationState)
        => new(new NavigationPage(Services.GetRequiredService<LoginPage>()));
}
