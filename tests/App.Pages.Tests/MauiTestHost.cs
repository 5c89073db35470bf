using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;

// The pages share Application.Current and the device services a test installs, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Pages.Tests;

/// <summary>
/// What a MAUI platform gives the pages before they are built: a dispatcher, and an Application
/// whose resources hold the app's Colors.xaml and Styles.xaml, so the pages' StaticResource keys
/// resolve as they do in the app.
/// </summary>
public static class MauiTestHost
{
    private static readonly object Gate = new();

    public static Application Start()
    {
        lock (Gate)
        {
            if (Application.Current is { } current) return current;
            DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
            var app = new TestApplication();
            // Colors.xaml has no class of its own; the app loads it by Source, here it is read from
            // the app assembly's resources the same way.
            var appAssembly = typeof(NorvaDex.App.Views.CheckoutPage).Assembly;
            using var xaml = new StreamReader(appAssembly.GetManifestResourceStream(
                "NorvaDex.App.src.NorvaDex.Resources.Styles.Colors.xaml")!);
            var colors = new ResourceDictionary().LoadFromXaml(xaml.ReadToEnd());
            app.Resources.MergedDictionaries.Add(colors);
            app.Resources.MergedDictionaries.Add(new NorvaDex.Resources.Styles.Styles());
            Application.Current = app;
            return app;
        }
    }

    /// <summary>
    /// A fresh window of the app, as the platform opens one; pages show Appearing/Disappearing
    /// only inside a window the app owns.
    /// </summary>
    public static Window OpenWindow()
        => (Window)((IApplication)Start()).CreateWindow(null);

    private sealed class TestApplication : Application
    {
        protected override Window CreateWindow(IActivationState? activationState) => new(new ContentPage());
    }

    private sealed class InlineDispatcherProvider : IDispatcherProvider
    {
        public IDispatcher GetForCurrentThread() => new InlineDispatcher();
    }

    /// <summary>Runs work on the calling thread, as if every test thread were the UI thread.</summary>
    private sealed class InlineDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
