using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NorvaDex.App.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApiServer.Tests;

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandIn>;

/// <summary>
/// Starts stubs/ApiServer as its own process on free loopback ports, points the app's ApiClient at
/// it through NORVADEX_API_URL, and keeps the stand-in's log so tests can read what it reports.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    public const string OwnerEmail = "owner@stand.in";
    public const string OwnerPassword = "owner-pass-1";

    private readonly List<string> _log = new();
    private Process? _process;
    private int _userCount;

    private readonly int _gatewayPort = FreePort();
    private readonly string _baseUrl = $"http://127.0.0.1:{FreePort()}";
    public SecureStore Store { get; } = new();
    public ApiClient Api { get; private set; } = null!;
    public User Owner { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // SecureStorage has no implementation on plain net10.0; the tests install an in-memory one.
        typeof(Microsoft.Maui.Storage.SecureStorage).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new MemoryStorage()]);
        Environment.SetEnvironmentVariable("NORVADEX_API_URL", _baseUrl);

        var started = new TaskCompletionSource();
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList =
            {
                Path.Combine(AppContext.BaseDirectory, "ApiServer.dll"), "--port", new Uri(_baseUrl).Port.ToString(),
                "--gateway-port", _gatewayPort.ToString(), "--preflight-port", "0",
                "--owner-email", OwnerEmail, "--owner-password", OwnerPassword,
            },
        };
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (_log) _log.Add(e.Data);
            if (e.Data.Contains("Application started")) started.TrySetResult();
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_log) _log.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        await started.Task.WaitAsync(TimeSpan.FromMinutes(1));

        Api = new ApiClient(Store);
        var login = await Api.LoginAsync(OwnerEmail, OwnerPassword);
        Owner = new User(this, OwnerEmail, login.Token!);
    }

    public Task DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Signs up a fresh account through ApiClient and makes it the current caller.</summary>
    public async Task<User> SignUpAsync(string? referralCode = null)
    {
        string email = $"user{Interlocked.Increment(ref _userCount)}@example.test";
        var auth = await Api.SignupAsync(email, "password-1", "Test", "User", true, referralCode, false);
        var user = new User(this, email, auth.Token);
        await user.UseAsync();
        return user;
    }

    /// <summary>Signs up an account and has the owner give it the Subscribed tier (no payment exists here).</summary>
    public async Task<User> SubscriberAsync()
    {
        var user = await SignUpAsync();
        await Owner.UseAsync();
        var id = (await Api.AdminListUsersAsync()).Single(u => u.Email == user.Email).Id;
        await Api.AdminSetTierAsync(id, "Subscribed");
        await user.UseAsync();
        return user;
    }

    /// <summary>Whether the stand-in logs the text within a minute: its console comes on a pipe of its own, after its answer.</summary>
    public bool LogContains(string text)
    {
        for (var end = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < end; Thread.Sleep(100))
            lock (_log) if (_log.Any(l => l.Contains(text))) return true;
        return false;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class MemoryStorage : Microsoft.Maui.Storage.ISecureStorage
    {
        private readonly Dictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.Remove(key);
        public void RemoveAll() => _values.Clear();
    }
}

/// <summary>An account of the stand-in; UseAsync makes it the one ApiClient's calls act as.</summary>
public sealed class User(StandIn standIn, string email, string token)
{
    public string Email { get; } = email;

    public Task UseAsync() => standIn.Store.SetTokenAsync(token);
}
