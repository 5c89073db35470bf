using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jobs.Tests;

[CollectionDefinition("jobs")]
public class JobsCollection : ICollectionFixture<Backend>;

/// <summary>The backend stand-in (stubs/ApiServer) as its own process, with the owner account from its start settings.</summary>
public sealed class Backend : IDisposable
{
    public const string OwnerEmail = "owner@norvadex.test";
    public const string OwnerPassword = "owner-pass-1";
    private readonly List<string> _log = new();
    private readonly Process _process;
    private int _users;

    // An address of its own in the loopback range, so the gateway's fixed port 8790 and the
    // preflight target's 443 never meet another stand-in on this machine.
    public string Host { get; } = $"127.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(1, 250)}.{Random.Shared.Next(2, 250)}";
    public string Url => $"http://{Host}:5080";

    /// <summary>Started with the app's own version on offer, unless a test offers a newer one.</summary>
    public Backend() : this("1.0.0") { }

    internal Backend(string updateVersion)
    {
        var started = new ManualResetEventSlim();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ApiServer.dll"), "--host", Host,
                     "--owner-email", OwnerEmail, "--owner-password", OwnerPassword, "--update-version", updateVersion })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_log) _log.Add(e.Data);
            if (e.Data.Contains("Application started")) started.Set();
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Assert.True(started.Wait(TimeSpan.FromSeconds(60)), "the backend stand-in did not start: " + string.Join("\n", _log));
    }

    public string NewEmail() => $"user{Interlocked.Increment(ref _users)}-{Guid.NewGuid():N}"[..16] + "@example.test";

    /// <summary>The newest e-mailed code the stand-in logged for the address (no mail leaves here).</summary>
    public string EmailCode(string email)
    {
        Match? code = null;
        bool Found() { lock (_log) return (code = _log.Select(l => Regex.Match(l, $"E-mail code for {Regex.Escape(email)}: (\\d{{6}})")).LastOrDefault(m => m.Success)) != null; }
        return Eventually(Found) ? code!.Groups[1].Value : throw new TimeoutException($"No e-mail code for {email}.");
    }

    /// <summary>Whether the stand-in logs a line holding the text (theft alerts, as it sends no mail).</summary>
    public bool Logged(string text) => Eventually(() => { lock (_log) return _log.Any(l => l.Contains(text)); });

    /// <summary>How many lines the stand-in logged holding the text.</summary>
    public int LoggedTimes(string text) { lock (_log) return _log.Count(l => l.Contains(text)); }

    /// <summary>
    /// Whether the condition holds within a minute, looking every 100 ms: for what the app does off its
    /// screen (the stand-in's log, stored files), which a busy machine may take a while to see.
    /// </summary>
    public static bool Eventually(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddMinutes(1); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    /// <summary>A session of the owner, for what an admin sets up beside the app under test.</summary>
    public string OwnerToken => (string)Api(HttpMethod.Post, "auth/login", null, new { email = OwnerEmail, password = OwnerPassword })["token"]!;

    /// <summary>The owner gives the account the Subscribed tier (tiers change only by an admin; A18 drives that screen).</summary>
    public void Subscribe(string email)
    {
        var owner = OwnerToken;
        var id = Api(HttpMethod.Get, "admin/users", owner).AsArray().Single(u => (string)u!["email"]! == email)!["id"];
        Api(HttpMethod.Post, $"admin/users/{id}/tier", owner, new { tier = "Subscribed" });
    }

    /// <summary>Calls the stand-in's API directly, for what a test sets up beside the app (what no screen does, or another job drives).</summary>
    public JsonNode Api(HttpMethod method, string path, string? token, object? body = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(method, $"{Url}/api/{path}") { Content = body is null ? null : JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        using var response = http.Send(request);
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text is "" ? "{}" : text)!;
    }

    public void Dispose() => _process.Kill(entireProcessTree: true);
}

/// <summary>
/// The app started from its start through example/ (the host's part), as a person runs it: typed
/// commands in, the screen as text out. Its settings point every host at this machine.
/// </summary>
public sealed class App : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _out = new();
    private readonly object _gate = new();

    private static readonly string ExamplePath = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "Example").Value!;

    public string StateDir { get; } = Directory.CreateTempSubdirectory("norvadex-app-").FullName;
    public string Screen { get; private set; }

    public App(Backend backend, string? stateDir = null)
    {
        if (stateDir != null) StateDir = stateDir;
        var info = new ProcessStartInfo("dotnet", ExamplePath)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.Environment["NORVADEX_API_URL"] = backend.Url;
        info.Environment["NORVADEX_UPDATE_MANIFEST_URL"] = backend.Url + "/downloads/latest-android.json";
        info.Environment["NORVADEX_CONNECTIVITY_CHECK_URL"] = backend.Url + "/connectivity-check";
        info.Environment["NORVADEX_PREFLIGHT_HOST"] = backend.Host;
        info.Environment["NORVADEX_HOST_STATE"] = StateDir;
        info.Environment["TMPDIR"] = StateDir;
        _process = Process.Start(info)!;
        // The prompt ends no line, so standard output is read as it comes rather than by lines.
        _ = Task.Run(() =>
        {
            var buffer = new char[4096];
            int n;
            while ((n = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                lock (_gate) { _out.Append(buffer, 0, n); Monitor.PulseAll(_gate); }
        });
        _process.ErrorDataReceived += (_, e) => { lock (_gate) { _out.AppendLine(e.Data); Monitor.PulseAll(_gate); } };
        _process.BeginErrorReadLine();
        Screen = Read();
    }

    public const string Password = "job-pass-1";

    /// <summary>The session token the app keeps in its secure storage.</summary>
    public string Token => (string)JsonNode.Parse(File.ReadAllText(Path.Combine(StateDir, "secure-storage.json")))!["auth_token"]!;

    /// <summary>
    /// A new user signed up through the app's own sign-up page (names, a new e-mail, <see cref="Password"/>,
    /// terms ticked, a free trial when asked, which gives the HighSpeed servers, ad blocking and third-party
    /// proxies), standing on the main screen once it has loaded the plan and the servers.
    /// </summary>
    public static App LoggedIn(Backend backend, out string email, string? stateDir = null, bool trial = false)
    {
        var app = new App(backend, stateDir);
        email = backend.NewEmail();
        app.Do("tap GoToSignupButton", "type FirstNameEntry Job", "type LastNameEntry User", $"type EmailEntry {email}",
            $"type PasswordEntry {Password}", "toggle AcceptTermsCheckBox on", $"toggle StartFreeTrialCheckBox {(trial ? "on" : "off")}");
        var plan = $"PlanLabel: \"{(trial ? "Free Trial" : "Free")}\"";
        Assert.Contains(plan, app.Until(plan, "tap SignupButton"));
        return app;
    }

    /// <summary>
    /// Carries out the commands, then looks again every half second, for up to a minute, until the screen
    /// holds the text: the host answers once the UI thread is idle, which it also is while the app awaits
    /// the network. Looks again with "device" when that was the last command. The last screen.
    /// </summary>
    public string Until(string text, params string[] commands) => Until(s => s.Contains(text), commands);

    /// <summary>The same, until the screen meets the condition (for what has to go away).</summary>
    public string Until(Func<string, bool> shows, params string[] commands)
    {
        Do(commands);
        var look = commands.LastOrDefault() == "device" ? "device" : "show";
        for (var end = DateTime.UtcNow.AddMinutes(1); !shows(Screen) && DateTime.UtcNow < end; Thread.Sleep(500))
            Do(look);
        return Screen;
    }

    /// <summary>The number of the list row that starts with the quoted text, on the last screen.</summary>
    public string Row(string text) => Regex.Match(Screen, $@"\[(\d+)\] ""{Regex.Escape(text)}""").Groups[1].Value;

    /// <summary>Types one command and answers with what the app shows after it.</summary>
    public string Do(string command)
    {
        _process.StandardInput.WriteLine(command);
        return Screen = Read();
    }

    /// <summary>Carries out commands in order; the screen after the last one.</summary>
    public string Do(params string[] commands)
    {
        foreach (var c in commands) Do(c);
        return Screen;
    }

    // Each answer ends with the host's prompt.
    private string Read()
    {
        lock (_gate)
        {
            var end = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                var text = _out.ToString();
                var at = text.StartsWith("> ") ? 0 : text.IndexOf("\n> ", StringComparison.Ordinal) + 1;
                if (at > 0 || text.StartsWith("> "))
                {
                    _out.Remove(0, at + 2);
                    return text[..at];
                }
                if (_process.HasExited || DateTime.UtcNow > end) return text;
                Monitor.Wait(_gate, 200);
            }
        }
    }

    public void Dispose()
    {
        try { _process.StandardInput.WriteLine("quit"); _process.WaitForExit(3000); } catch (IOException) { }
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
    }
}
