// The host's part: opens the app's window, shows the current page as text and carries out the
// user's typed commands on it. It holds no app logic: every result comes from the app's own code.
using System.Collections;
using System.Reflection;
using System.Text;

namespace NorvaDex.Example;

/// <summary>
/// Runs the app on one UiThread and marshals every command that touches controls onto it through
/// _ui.Invoke. Screen fills _rows, and Tap and Toggle read them afterwards, so a row number always
/// refers to the most recently rendered screen. A question the app asks is parked in _question
/// until Answer hands the reply back.
/// </summary>
public sealed class AppHost
{
    private readonly UiThread _ui;
    private readonly IMauiContext _context;
    /// <summary>
    /// Lines waiting to be printed at the top of the next screen. The lock is needed because Say
    /// runs on the caller's thread while Screen drains the list on the UI thread.
    /// </summary>
    private readonly List<string> _events = new();
    /// <summary>
    /// Keyed by the list's control name; each value holds the item and the row view built for it,
    /// in the order printed as [0], [1], and so on.
    /// </summary>
    private readonly Dictionary<string, List<(object Item, View Row)>> _rows = new();
    /// <summary>
    /// Set by the HostServices callback when the app asks something. WaitQuiet stops waiting as
    /// soon as it is set, and Answer clears it.
    /// </summary>
    private Question? _question;

    public Application App { get; }

    /// <summary>
    /// Runs on the UI thread, because Start creates the host inside ui.Invoke.
    /// </summary>
    private AppHost(UiThread ui, System.Reflection.Assembly app)
    {
        _ui = ui;
        // Set before the app is launched, so code that runs during launch already finds this
        // thread's dispatcher.
        DispatcherProvider.SetCurrent(ui);
        // The phone opens the app: MainApplication builds it, then the launcher activity opens its window.
        global::Android.HostDevice.LaunchApp(app);
        // Only a completed launch sets Current, hence the null-forgiving operator.
        var platform = IPlatformApplication.Current!;
        _context = new MauiContext(new HostServices(platform.Services, q => _question = q));
        App = (Application)platform.Application;
        // Only the first window is ever driven or shown.
        var window = App.Windows[0];
        // Pages added after startup, for example by a push or a modal, get a handler as soon as
        // they join the window.
        window.DescendantAdded += (_, e) => { if (e.Element is Page page) Attach(page); };
        var windowHandler = new HostWindowHandler();
        windowHandler.SetMauiContext(_context);
        window.Handler = windowHandler;
        Attach(window.Page!);
        // The root page can appear twice in this sequence; Attach skips any element that already
        // has a handler, so that is harmless.
        foreach (var page in window.Page!.Navigation.NavigationStack.Append(window.Page)) if (page != null) Attach(page);
    }

    /// <summary>Starts the app on its own UI thread, as the platform does at launch.</summary>
    public static AppHost Start(System.Reflection.Assembly app, string stateDir, string appVersion)
    {
        // The device state is installed before any app code runs.
        Device.Install(stateDir, appVersion);
        var ui = new UiThread();
        // Routes MainThread checks and dispatches to the UiThread, so the app's main-thread calls
        // land on the same thread the host drives.
        MainThreadHook(ui);
        var host = ui.Invoke(() => new AppHost(ui, app));
        // Gives startup up to 10 seconds to settle before the first command is accepted.
        host.WaitQuiet(TimeSpan.FromSeconds(10));
        return host;
    }

    /// <summary>
    /// The method is looked up by name through reflection, and the null-forgiving operator makes a
    /// missing method fail with an exception at startup.
    /// </summary>
    private static void MainThreadHook(UiThread ui)
        => typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [new Func<bool>(() => !ui.IsDispatchRequired), new Action<Action>(a => ui.Dispatch(a))]);

    private void Attach(Element element)
    {
        // Only views without a handler are attached, so calling Attach again on the same page
        // changes nothing.
        if (element is not IView view || element.Handler != null) return;
        var handler = new HostViewHandler();
        handler.SetMauiContext(_context);
        view.Handler = handler;
    }

    private void Say(string line)
    {
        lock (_events) _events.Add(line);
    }

    /// <summary>Carries out one typed command and answers with what happened and the screen that follows.</summary>
    public string Execute(string line)
    {
        // The line is split into at most three parts: "type Email a b c" gives verb "type", name
        // "Email" and rest "a b c".
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // A blank line returns an empty string, without waiting and without a screen.
        if (parts.Length == 0) return "";
        var verb = parts[0].ToLowerInvariant();
        var name = parts.Length > 1 ? parts[1] : "";
        var rest = parts.Length > 2 ? parts[2] : "";
        try
        {
            switch (verb)
            {
                case "show": break;
                // The name part is read as seconds, e.g. "wait 2.5".
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(name))); break;
                // Cuts the six-character verb off the whole line, so a multi-word answer such as
                // "answer Not now" arrives whole as "Not now".
                case "answer": Answer(line.Trim()[6..].Trim()); break;
                case "back": _ui.Invoke(Back); break;
                case "type": _ui.Invoke(() => Type(name, rest)); break;
                case "tap": _ui.Invoke(() => Tap(name, rest)); break;
                case "toggle": _ui.Invoke(() => Toggle(name, rest)); break;
                case "pick": _ui.Invoke(() => Pick(name, rest)); break;
                // Only arms the next file pick with the full path; the pick itself happens later,
                // when the app asks for a file.
                case "file": Device.PickFile = _ => Task.FromResult<FileResult?>(new FileResult(Path.GetFullPath(line.Trim()[4..].Trim()))); break;
                // The phone joins another Wi-Fi network (its security last, wpa2 unless given), or mobile data; Android
                // tells the app on a thread of its own.
                case "network": JoinNetwork(line.Trim()[7..].Trim()); break;
                case "reboot": _ui.Invoke(global::Android.HostDevice.Reboot); break;
                // What happens to the phone itself: its SIM is taken out, a wrong unlock code, device admin turned off.
                case "sim" when name == "remove": _ui.Invoke(global::Android.HostDevice.RemoveSim); break;
                case "unlock" when name == "fail": _ui.Invoke(global::Android.HostDevice.FailUnlock); break;
                case "admin" when name == "disable": _ui.Invoke(global::Android.HostDevice.RequestAdminDisable); break;
                // ID is an index into the posted notifications; sending its content intent acts
                // like tapping that notification.
                case "notification": _ui.Invoke(() => global::Android.HostDevice.Notifications[int.Parse(name)].ContentIntent!.Send()); break;
                // Returns the device report right away, without waiting and without the page.
                case "device": return DeviceState();
                default: return $"unknown command '{verb}'. Commands: show, type NAME TEXT, tap NAME [ROW [TEXT]|N], toggle NAME [ROW] on|off, pick NAME ITEM, file PATH, answer BUTTON|TEXT, network SSID [open|wep|wpa|wpa2|wpa3]|mobile, reboot, sim remove, unlock fail, admin disable, notification ID, device, wait SECONDS, back, quit";
            }
        }
        catch (Exception ex)
        {
            // A failing command becomes a "[host]" line at the top of the returned screen instead
            // of ending the session.
            Say($"[host] {ex.Message}");
        }
        // Every command waits up to 20 seconds before the screen is read.
        WaitQuiet(TimeSpan.FromSeconds(20));
        return Screen();
    }

    private static void JoinNetwork(string text)
    {
        // "mobile" passes a null SSID.
        if (text == "mobile") { global::Android.HostDevice.ChangeNetwork(null); return; }
        var words = text.Split(' ');
        // The last word counts as security only if there are other words: "Cafe wpa3" joins "Cafe"
        // with wpa3, but a lone "open" is read as an SSID.
        if (words.Length > 1 && words[^1] is "open" or "wep" or "wpa" or "wpa2" or "wpa3")
            global::Android.HostDevice.ChangeNetwork(string.Join(' ', words[..^1]), words[^1]);
        else global::Android.HostDevice.ChangeNetwork(text);
    }

    /// <summary>Waits until the app has nothing left to do for a moment, or asks a question.</summary>
    public void WaitQuiet(TimeSpan limit)
    {
        // Polls every 60 ms and returns once a question is open, or once the UI thread is idle
        // with no activity for 500 ms, or when the limit runs out.
        var end = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < end)
        {
            Thread.Sleep(60);
            if (_question != null) return;
            if (_ui.Idle && DateTime.UtcNow - _ui.LastActivity > TimeSpan.FromMilliseconds(500)) return;
        }
    }

    private void Answer(string text)
    {
        var q = _question ?? throw new InvalidOperationException("No question is open.");
        // Buttons are matched ignoring case; a free-text question accepts any text.
        if (!q.FreeText && !q.Buttons.Any(b => b.Equals(text, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Answer one of: {string.Join(" / ", q.Buttons)}");
        // Cleared before the reply is delivered, so a new question that the reply leads to is not
        // erased.
        _question = null;
        _ui.Invoke(() => q.Answer(text));
    }

    public Page CurrentPage()
    {
        var window = App.Windows[0];
        Page page = window.Page!;
        // The topmost modal page covers the window's root page.
        if (page.Navigation.ModalStack.Count > 0) page = page.Navigation.ModalStack[^1];
        while (true)
        {
            var inner = page switch
            {
                NavigationPage nav => nav.CurrentPage,
                Shell shell => shell.CurrentPage,
                TabbedPage tabs => tabs.CurrentPage,
                FlyoutPage flyout => flyout.Detail,
                _ => null,
            };
            // Stops at a page that is not a container, or at a container whose current page is
            // itself, which would otherwise loop forever.
            if (inner == null || inner == page) return page;
            // A modal opened from inside a container covers that container's current page.
            if (inner.Navigation.ModalStack.Count > 0) inner = inner.Navigation.ModalStack[^1];
            page = inner;
        }
    }

    private void Back()
    {
        var page = CurrentPage();
        // As Android's window does, a modal page is asked first and closed only when it lets go (the terms gate doesn't).
        if (page.Navigation.ModalStack.Count > 0 && page.Navigation.ModalStack[^1] == page)
        {
            // SendBackButtonPressed returns true when the page handled back itself; only when it
            // returns false is the modal popped.
            if (!page.SendBackButtonPressed()) _ = page.Navigation.PopModalAsync();
        }
        else if (page.SendBackButtonPressed()) { }
        else _ = page.Navigation.PopAsync();
    }

    // Names come from the page's own fields (x:Name or code-built controls), then StyleId.
    private Dictionary<object, string> Names(Page page)
    {
        // Reference equality keeps two distinct controls apart even if their types override
        // Equals.
        var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        // Starts at the most-derived page type and reads only the fields declared at each level,
        // so the first name found for a control wins.
        for (var type = page.GetType(); type != null && type != typeof(Page); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (field.GetValue(page) is Element e && !names.ContainsKey(e))
                    names[e] = field.Name.TrimStart('_');
        return names;
    }

    private IEnumerable<(Element Element, string? Name, int Depth)> Walk(Page page)
    {
        var names = Names(page);
        var found = new List<(Element, string?, int)>();
        void Visit(Element e, int depth)
        {
            // An invisible control hides its whole subtree, both from the screen and from Find.
            if (e is VisualElement { IsVisible: false }) return;
            found.Add((e, names.GetValueOrDefault(e) ?? (e as VisualElement)?.StyleId, depth));
            // List contents are not walked here; RenderRows prints them from the items instead.
            if (e is ItemsView) return;
            foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
                Visit(child, depth + 1);
        }
        Visit(page, 0);
        return found;
    }

    // nth: which of several controls with the same text (tap Manage 1 = the second "Manage").
    private Element Find(string name, int nth = 0)
    {
        var page = CurrentPage();
        var all = Walk(page).ToList();
        // The default tuple has a null Element, so a miss on the name falls through to matching
        // Button or Label text. In that text match an underscore stands for a space, so "tap
        // Sign_in" finds "Sign in".
        return all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Element
            ?? all.Where(x => string.Equals(Text(x.Element), name.Replace('_', ' '), StringComparison.OrdinalIgnoreCase) && x.Element is Button or Label).Skip(nth).FirstOrDefault().Element
            ?? throw new InvalidOperationException($"No control '{name}' on {page.GetType().Name}.");
    }

    private void Type(string name, string text)
    {
        switch (Find(name))
        {
            // An Entry also gets Completed, as pressing return would raise it.
            case InputView input: input.Text = text; if (input is Entry entry) entry.SendCompleted(); break;
            // Parsed with TimeSpan.Parse, e.g. "07:30".
            case TimePicker time: time.Time = TimeSpan.Parse(text); break;
            case var other: throw new InvalidOperationException($"'{name}' is a {other.GetType().Name}, not a text field.");
        }
    }

    private void Toggle(string name, string state)
    {
        // A list row's switch: toggle LIST ROW on|off.
        var args = state.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var target = _rows.TryGetValue(name, out var rows) && args.Length == 2
            ? Descendants(rows[int.Parse(args[0])].Row).First(e => e is Switch or CheckBox) : null;
        if (target != null) state = args[1];
        // Any word other than "on" turns the control off.
        var on = state.Equals("on", StringComparison.OrdinalIgnoreCase);
        switch (target ?? Find(name))
        {
            case Switch sw: sw.IsToggled = on; break;
            case CheckBox box: box.IsChecked = on; break;
            case var other: throw new InvalidOperationException($"'{name}' is a {other.GetType().Name}, not a switch.");
        }
    }

    private void Pick(string name, string item)
    {
        var picker = Find(name) as Picker ?? throw new InvalidOperationException($"'{name}' is not a picker.");
        // An item is matched by text ignoring case. If nothing matches, IndexOf returns -1 and the
        // text is read as an index instead, e.g. "pick Protocol 1".
        var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => i.Equals(item, StringComparison.OrdinalIgnoreCase)) ?? item);
        picker.SelectedIndex = index >= 0 ? index : int.Parse(item);
    }

    private void Tap(string name, string rest)
    {
        if (_rows.TryGetValue(name, out var rows) || (Find(name) is ItemsView && _rows.TryGetValue(name, out rows)))
        {
            var args = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // "tap Servers 3" acts on row 3; "tap Servers 3 Manage" clicks the control whose text
            // is "Manage" inside that row.
            var (item, row) = rows[int.Parse(args[0])];
            if (args.Length > 1)
            {
                var target = Descendants(row).FirstOrDefault(e => string.Equals(Text(e), args[1], StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"No '{args[1]}' in that row.");
                Click(target);
            }
            else if (Find(name) is SelectableItemsView { SelectionMode: not SelectionMode.None } list) list.SelectedItem = item;
            else Click(Descendants(row).FirstOrDefault(e => e is Button || Gestures(e).Any()) ?? row);
            return;
        }
        // A numeric rest picks among controls with the same text: "tap Manage 1" is the second
        // one.
        Click(Find(name, int.TryParse(rest, out var nth) ? nth : 0));
    }

    private static IEnumerable<TapGestureRecognizer> Gestures(Element e)
        => (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>() ?? [];

    private static void Click(Element target)
    {
        switch (target)
        {
            case Button button: button.SendClicked(); return;
            // Tapping a RefreshView starts a refresh by setting IsRefreshing.
            case RefreshView refresh: refresh.IsRefreshing = true; return;
        }
        var tap = Gestures(target).FirstOrDefault() ?? throw new InvalidOperationException($"'{Text(target) ?? target.GetType().Name}' can't be tapped.");
        // SendTapped is not public, so it is called through reflection with the view as sender.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [(View)target, null]);
    }

    private static IEnumerable<Element> Descendants(Element root)
    {
        // Pre-order and including the root; visibility is not checked here, so callers filter it
        // themselves.
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in Descendants(child)) yield return e;
    }

    /// <summary>
    /// A Label with no Text is read as the joined text of its formatted spans.
    /// </summary>
    private static string? Text(Element e) => e switch
    {
        Label label => label.Text ?? string.Concat(label.FormattedText?.Spans.Select(s => s.Text) ?? []),
        Button button => button.Text,
        InputView input => input.Text,
        _ => null,
    };

    // What the phone shows besides the app: the VPN tunnel it runs (wg-quick text), running services, the notifications
    // posted (in order), the activities apps started (an installer, a system screen).
    private static string DeviceState()
    {
        var sb = new StringBuilder("== device ==\n");
        // Each running tunnel is printed under its name with its config text.
        foreach (var (name, config) in global::Com.Wireguard.Android.Backend.GoBackendDevice.RunningTunnels) sb.AppendLine($"[tunnel {name}]").AppendLine(config.Trim());
        foreach (var service in global::Android.HostDevice.RunningServices) sb.AppendLine($"[service] {service.GetType().Name}");
        foreach (var (id, n) in global::Android.HostDevice.NotificationLog) sb.AppendLine($"[notification {id}] {n.Title}: {n.Text}");
        foreach (var intent in global::Android.HostDevice.StartedActivities) sb.AppendLine("[activity] " + string.Join(' ', new[] { intent.Action, intent.Data?.ToString(), intent.Type, intent.Component?.ClassName }.Where(p => !string.IsNullOrEmpty(p))));
        return sb.ToString();
    }

    /// <summary>The current page as text: every visible control with its text or state, lists with their rows.</summary>
    public string Screen() => _ui.Invoke(() =>
    {
        var sb = new StringBuilder();
        // Events are drained, so each one is printed exactly once.
        lock (_events) { foreach (var e in _events) sb.AppendLine(e); _events.Clear(); }
        var page = CurrentPage();
        sb.AppendLine($"== {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"")} ==");
        // Rebuilt on every render, so row numbers from an older screen no longer apply.
        _rows.Clear();
        foreach (var (element, name, depth) in Walk(page))
        {
            var line = Describe(element, name);
            // Indentation follows tree depth, capped at 12 spaces.
            if (line != null) sb.Append(' ', Math.Min(depth, 12)).AppendLine(line);
            // Only named lists get their rows printed and kept for taps.
            if (element is ItemsView items && name != null) RenderRows(items, name, depth, sb);
        }
        if (_question != null) sb.AppendLine($"[question] {_question.Text} [{string.Join(" / ", _question.Buttons)}]");
        return sb.ToString();
    });

    /// <summary>
    /// A Label with no text is listed only if it has a name. A password Entry with text shows
    /// "****". An ActivityIndicator appears only while it is running, and ProgressBar progress is
    /// shown as a whole percentage.
    /// </summary>
    private static string? Describe(Element e, string? name)
    {
        var label = name != null ? $"{name}: " : "";
        var disabled = e is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        return e switch
        {
            Label l when !string.IsNullOrWhiteSpace(Text(l)) || name != null => $"{label}\"{Text(l)}\"",
            Button b => $"{label}[{b.Text}]{disabled}",
            Entry en => $"{label}<entry \"{(en.IsPassword && !string.IsNullOrEmpty(en.Text) ? "****" : en.Text)}\" placeholder \"{en.Placeholder}\">{disabled}",
            Editor ed => $"{label}<editor \"{ed.Text}\">{disabled}",
            SearchBar sb => $"{label}<search \"{sb.Text}\">",
            Switch sw => $"{label}<switch {(sw.IsToggled ? "on" : "off")}>{disabled}",
            CheckBox cb => $"{label}<check {(cb.IsChecked ? "on" : "off")}>{disabled}",
            TimePicker tp => $"{label}<time {tp.Time}>",
            Picker p => $"{label}<picker \"{p.SelectedItem}\" of {string.Join(", ", p.Items)}>",
            ActivityIndicator a when a.IsRunning => $"{label}<busy>",
            ProgressBar pb => $"{label}<progress {pb.Progress:P0}>",
            WebView w => $"{label}<web {(w.Source as UrlWebViewSource)?.Url}>",
            Image img when name != null => $"{label}<image>",
            ItemsView when name != null => $"{label}<list>",
            View when name != null && e is not Layout => $"{label}<{e.GetType().Name}>",
            _ => null,
        };
    }

    /// <summary>
    /// Each row is built fresh from the item template and bound to its item, with a
    /// DataTemplateSelector chosen per item and the item's ToString() as a fallback label. Taps and
    /// toggles on a row therefore act on these built copies, not on views the list itself is
    /// showing.
    /// </summary>
    private void RenderRows(ItemsView items, string name, int depth, StringBuilder sb)
    {
        var rows = new List<(object, View)>();
        var template = items.ItemTemplate;
        foreach (var item in items.ItemsSource as IEnumerable ?? Array.Empty<object>())
        {
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : template;
            var content = chosen?.CreateContent() ?? new Label { Text = item?.ToString() };
            var row = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
            row.BindingContext = item;
            rows.Add((item!, row));
            var texts = Descendants(row).Where(e => e is not VisualElement { IsVisible: false })
                .Select(e => Describe(e, null)).Where(t => t != null);
            sb.Append(' ', Math.Min(depth + 1, 12)).AppendLine($"[{rows.Count - 1}] {string.Join(" | ", texts)}");
        }
        _rows[name] = rows;
    }
}
