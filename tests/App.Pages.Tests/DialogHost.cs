using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace App.Pages.Tests;

/// <summary>
/// Opens a page in a window the way a platform does for its dialogs: the window and the page get
/// handlers with a MauiContext whose keyed services answer DisplayAlert / DisplayActionSheet /
/// DisplayPrompt. Sheets and prompts take the queued answers; alerts are accepted.
/// </summary>
public sealed class DialogHost
{
    public Queue<string?> Answers { get; } = new();
    public List<string[]> Sheets { get; } = new();
    public List<string> Alerts { get; } = new();

    public static DialogHost Show(Page page)
    {
        var host = new DialogHost();
        var services = new ServiceCollection();
        services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert",
            (_, _) => (_, a) => { host.Alerts.Add(a.Message); return Task.FromResult(true); });
        services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet",
            (_, _) => (_, a) => { host.Sheets.Add(a.Buttons.ToArray()); return Task.FromResult(host.Answers.Dequeue()!); });
        services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt",
            (_, _) => (_, _) => Task.FromResult(host.Answers.Dequeue()!));
        var context = new MauiContext(services.BuildServiceProvider());
        var window = new Window(page);
        var windowHandler = new WindowStandIn();
        windowHandler.SetMauiContext(context);
        window.Handler = windowHandler;
        var pageHandler = new PageStandIn();
        pageHandler.SetMauiContext(context);
        page.Handler = pageHandler;
        return host;
    }

    /// <summary>Calls a page's private handler, as its control would.</summary>
    public static void Raise(object page, string handler, object? sender, EventArgs e) =>
        page.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [sender, e]);

    public static void Appear(Page page) =>
        page.GetType().GetMethod("OnAppearing", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!.Invoke(page, null);

    public static T Field<T>(object page, string name) =>
        (T)page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;

    /// <summary>The handlers are async void: wait for what they leave behind (a minute at most, for a busy machine).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddMinutes(1); !done() && DateTime.UtcNow < end;) await Task.Delay(20);
        Assert.True(done());
    }

    private sealed class WindowStandIn() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowStandIn>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class PageStandIn() : ViewHandler<IContentView, object>(new PropertyMapper<IContentView, PageStandIn>())
    {
        protected override object CreatePlatformView() => new();
    }
}

/// <summary>
/// The backend on 127.0.0.1 for page tests: records every request and answers GETs from
/// <see cref="Replies"/> (404 otherwise) and other calls with 200. The app reads its address from
/// NORVADEX_API_URL, so one instance serves the whole run.
/// </summary>
public sealed class RecordingBackend
{
    public static readonly RecordingBackend Shared = new();

    // ApiClient reads NORVADEX_API_URL once, at its first use: the backend sets it before any test
    // can, whichever test class runs first.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartFirst() => _ = Shared;

    public List<(string Method, string Path, string Body)> Requests { get; } = new();
    public Dictionary<string, string> Replies { get; } = new();

    private RecordingBackend()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Environment.SetEnvironmentVariable("NORVADEX_API_URL", $"http://127.0.0.1:{port}");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await listener.GetContextAsync();
                var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                var path = c.Request.Url!.AbsolutePath;
                lock (Requests) Requests.Add((c.Request.HttpMethod, path, body));
                string? reply = c.Request.HttpMethod == "GET" ? Replies.GetValueOrDefault(path) : "{}";
                c.Response.StatusCode = reply is null ? 404 : 200;
                await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply ?? "not found"));
                c.Response.Close();
            }
        });
    }

    public (string Method, string Path, string Body)[] Sent(string method, string pathStart)
    {
        lock (Requests) return Requests.Where(r => r.Method == method && r.Path.StartsWith(pathStart)).ToArray();
    }

    /// <summary>SecureStorage as a platform gives it, kept in memory (installed once).</summary>
    public static void UseMemorySecureStorage()
    {
        if (SecureStorage.Default is MemorySecureStorage) return;
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new MemorySecureStorage()]);
    }

    private sealed class MemorySecureStorage : ISecureStorage
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.TryRemove(key, out _);
        public void RemoveAll() => _values.Clear();
    }
}
