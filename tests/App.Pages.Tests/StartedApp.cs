using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using NorvaDex.App;

namespace App.Pages.Tests;

// Builds the app once the way a platform would: a dispatcher and an in-memory SecureStorage; its
// API calls go to RecordingBackend (nothing leaves the machine).
internal static class StartedApp
{
    private static readonly Lazy<MauiApp> Built = new(() =>
    {
        DispatcherProvider.SetCurrent(new TestDispatcher());
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new MemorySecureStorage()]);
        var app = MauiProgram.CreateMauiApp();
        app.Services.GetRequiredService<IApplication>();
        return app;
    });

    private static MauiApp App => Built.Value;

    // A page with a handler and MauiContext, so its animations and alerts run as on a device.
    public static T Page<T>() where T : Page
    {
        var page = App.Services.GetRequiredService<T>();
        var handler = new PageHandler();
        handler.SetMauiContext(new MauiContext(App.Services));
        page.Handler = handler;
        return page;
    }

    private sealed class PageHandler() : ViewHandler<IContentView, object>(ViewMapper)
    {
        protected override object CreatePlatformView() => new();
    }

    private sealed class MemorySecureStorage : ISecureStorage
    {
        private readonly ConcurrentDictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.TryRemove(key, out _);
        public void RemoveAll() => _values.Clear();
    }

    private sealed class TestDispatcher : IDispatcher, IDispatcherProvider
    {
        public IDispatcher GetForCurrentThread() => this;
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => new Timer();

        // The pages' timers only need to start and stop here; no test waits on a tick.
        private sealed class Timer : IDispatcherTimer
        {
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; }
            public bool IsRunning { get; private set; }
            public event EventHandler? Tick;
            public void Start() => IsRunning = Tick is not null;
            public void Stop() => IsRunning = false;
        }
    }
}
