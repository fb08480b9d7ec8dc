/*
 * Stand-in of the MAUI platform for Linux: starts the app's own start (MauiProgram.CreateMauiApp,
 * the App it registers, App.CreateWindow, MainPage) on a main thread, gives the window the least a
 * platform gives it (a MauiContext for animations, the alert subscription, its size, Created and
 * Activated), attaches the web engine to each portal web view, shows the visible screen as text
 * and carries out what a user does: click, pick, answer a dialog, follow a link, resize.
 */
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using MIRALOR.OneStop.App.Controls;

namespace MIRALOR.OneStop.Host;

public sealed record HostSettings(string DataDirectory, string? PackageDirectory = null, double Width = 1280, double Height = 820);

public sealed class HeadlessPlatform
{
    private readonly List<string> _reports = [];
    private readonly List<AlertArguments> _alerts = [];
    private int _busy;

    private HeadlessPlatform(HostSettings settings)
    {
        Settings = settings;
        Loop = new MainLoop();
        Loop.Unhandled += ex => Report("unhandled exception", ex.ToString());
    }

    public HostSettings Settings { get; }
    public MainLoop Loop { get; }
    public Window Window { get; private set; } = null!;
    public IServiceProvider Services { get; private set; } = null!;
    public bool Closed { get; private set; }

    /// <summary>What the system browser, the clipboard and the screen reader were handed, in order.</summary>
    public IReadOnlyList<string> Reports { get { lock (_reports) return _reports.ToList(); } }

    public static HeadlessPlatform Start(HostSettings settings)
    {
        var platform = new HeadlessPlatform(settings);
        platform.Loop.Invoke(platform.Launch);
        platform.WaitUntilSettled();
        return platform;
    }

    private void Launch()
    {
        DispatcherProvider.SetCurrent(Loop);
        Essentials.Install(this, Settings);
        // The formats the Mac build installs; the launcher stands in for the Mac's installer.
        App.Platform.PlatformUpdateInstaller.SupportedFormats = ["pkg", "dmg"];

        var mauiApp = App.MauiProgram.CreateMauiApp();
        Services = mauiApp.Services;
        var context = new MauiContext(mauiApp.Services);
        var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
        Window = (Window)app.CreateWindow(new ActivationState(context));

        var windowHandler = new WindowStandIn();
        windowHandler.SetMauiContext(context);
        Window.Handler = windowHandler;
        // What a page handler would do: a page on a platform shows its alerts at once instead of queueing them.
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Window.Page, true);
        Window.DescendantAdded += (_, e) => Attach(e.Element, context);
        foreach (var element in Window.GetVisualTreeDescendants().OfType<Element>())
            Attach(element, context);
        SubscribeAlerts();

        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        Resize(Settings.Width);
    }

    private void Attach(Element element, IMauiContext context)
    {
        if (element is PortalWebView { Handler: null } web)
        {
            var engine = new WebEngine(this);
            engine.SetMauiContext(context);
            web.Handler = engine;
        }
    }

    /// <summary>MAUI's alert subscription is internal: a proxy of it shows alerts here and waits for an answer.</summary>
    private void SubscribeAlerts()
    {
        var manager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window)!;
        var type = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        var proxy = DispatchProxy.Create(type, typeof(AlertSubscription));
        ((AlertSubscription)proxy).Platform = this;
        manager.GetType().GetField("_subscription", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, proxy);
    }

    public class AlertSubscription : DispatchProxy
    {
        internal HeadlessPlatform? Platform;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method?.Name == "OnAlertRequested" && args?[1] is AlertArguments alert)
                lock (Platform!._alerts) Platform._alerts.Add(alert);
            return null;
        }
    }

    internal void Report(string what, string text)
    {
        lock (_reports) _reports.Add($"{what}: {text}");
        OnReport?.Invoke($"({what}: {text})");
    }

    public event Action<string>? OnReport;

    internal IDisposable Busy()
    {
        Interlocked.Increment(ref _busy);
        return new Release(() => Interlocked.Decrement(ref _busy));
    }

    private sealed class Release(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>Waits until the main thread has had nothing to do for a moment and no page is loading.</summary>
    public void WaitUntilSettled(int quietMs = 300, int maxMs = 30000)
    {
        var end = Environment.TickCount64 + maxMs;
        while (Environment.TickCount64 < end)
        {
            Thread.Sleep(25);
            if (Loop.IsIdle && Volatile.Read(ref _busy) == 0 && Environment.TickCount64 - Loop.LastActivity >= quietMs)
                return;
        }
    }

    // ---- What the user does ----

    /// <summary>Runs one typed command, lets the app settle and returns what the screen then shows.</summary>
    public string Do(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        var (verb, rest) = (words[0], words.ElementAtOrDefault(1) ?? "");
        var message = Loop.Invoke(() => verb.ToLowerInvariant() switch
        {
            "click" => Click(rest),
            "pick" => Pick(rest),
            "answer" => Answer(rest),
            "follow" => Follow(rest),
            "resize" when double.TryParse(rest, out var width) => Resize(width),
            "quit" => Quit(),
            "" => null,
            _ => "Commands: click <text or name>, pick <item>, answer <button>, follow <link text or URL>, resize <width>, quit",
        });
        WaitUntilSettled();
        if (Closed) return "Bye.";
        return (message is null ? "" : message + "\n") + Screen();
    }

    private string? Quit()
    {
        ((IWindow)Window).Destroying();
        Closed = true;
        return null;
    }

    private string? Resize(double width)
    {
        Window.Width = width;
        IView page = Window.Page!;
        page.Measure(width, Settings.Height);
        page.Arrange(new Rect(0, 0, width, Settings.Height));
        return null;
    }

    private string? Click(string name)
    {
        if (PendingAlert is not null)
            return "A dialog is open: answer it first.";
        var controls = Visible(Window.Page!).Where(e => e is Button or Switch).ToList();
        var target = controls.FirstOrDefault(e => Matches(e, name, exact: true))
            ?? controls.FirstOrDefault(e => Matches(e, name, exact: false));
        switch (target)
        {
            case Button { IsEnabled: false }:
                return $"\"{name}\" is disabled.";
            case Button button:
                ((IButton)button).Clicked();
                return null;
            case Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                return null;
        }
        var path = name.Split('>', StringSplitOptions.TrimEntries);
        var item = Window.Page!.MenuBarItems
            .Where(m => path.Length == 1 || string.Equals(m.Text, path[0], StringComparison.OrdinalIgnoreCase))
            .SelectMany(m => m.OfType<MenuFlyoutItem>())
            .FirstOrDefault(m => string.Equals(m.Text, path[^1], StringComparison.OrdinalIgnoreCase));
        if (item?.Command is null)
            return $"Nothing visible is called \"{name}\".";
        item.Command.Execute(item.CommandParameter);
        return null;
    }

    private static bool Matches(Element e, string name, bool exact)
    {
        var texts = new[] { (e as Button)?.Text, SemanticProperties.GetDescription(e) };
        return texts.Any(t => !string.IsNullOrEmpty(t) && (exact
            ? string.Equals(t, name, StringComparison.OrdinalIgnoreCase)
            : t.Contains(name, StringComparison.OrdinalIgnoreCase)));
    }

    private string? Pick(string item)
    {
        foreach (var picker in Visible(Window.Page!).OfType<Picker>())
        {
            var index = picker.Items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
            if (index < 0) continue;
            picker.SelectedIndex = index;
            return null;
        }
        return $"No visible list offers \"{item}\".";
    }

    private AlertArguments? PendingAlert
    {
        get { lock (_alerts) return _alerts.FirstOrDefault(a => !a.Result.Task.IsCompleted); }
    }

    private string? Answer(string button)
    {
        if (PendingAlert is not { } alert)
            return "No dialog is open.";
        if (string.Equals(button, alert.Accept, StringComparison.OrdinalIgnoreCase))
            alert.SetResult(true);
        else if (string.Equals(button, alert.Cancel, StringComparison.OrdinalIgnoreCase))
            alert.SetResult(false);
        else
            return $"The dialog has no \"{button}\" button.";
        return null;
    }

    private string? Follow(string link)
    {
        var engine = Visible(Window.Page!).OfType<PortalWebView>().Select(w => w.Handler).OfType<WebEngine>().FirstOrDefault();
        if (engine is null)
            return "No web page is showing.";
        var match = engine.Links.FirstOrDefault(l => string.Equals(l.Text, link, StringComparison.OrdinalIgnoreCase)
            || l.Href.OriginalString == link);
        if (match.Href is null)
            return $"The page has no link \"{link}\".";
        engine.Follow(match.Href, match.NewWindow);
        return null;
    }

    // ---- What the user sees ----

    public string Screen() => Loop.Invoke(() =>
    {
        var text = new StringBuilder();
        text.AppendLine($"==== {Window.Title} ({Window.Width:0} px wide) ====");
        Render(Window.Page!, text, 0);
        foreach (var menu in Window.Page!.MenuBarItems)
            text.AppendLine($"Menu {menu.Text}: " + string.Join(" | ", menu.OfType<MenuFlyoutItem>().Select(m => m.Text)));
        if (PendingAlert is { } alert)
        {
            text.AppendLine($"---- Dialog: {alert.Title} ----");
            text.AppendLine(alert.Message);
            text.AppendLine(alert.Cancel is null ? $"[{alert.Accept}]" : $"[{alert.Accept}]  [{alert.Cancel}]");
        }
        return text.ToString();
    });

    private static IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement { IsVisible: false })
            yield break;
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in Visible(child))
                yield return e;
    }

    private static void Render(Element element, StringBuilder text, int depth)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var children = ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()
            .Where(c => c is not VisualElement { IsVisible: false }).ToList();
        // Rows (a horizontal stack, or a grid whose shown children share one row) read as one line.
        var isRow = element is HorizontalStackLayout
            || (element is Grid && children.Count > 1 && children.Select(Grid.GetRow).Distinct().Count() == 1);
        if (isRow && children.All(c => Visible(c).Count(d => Leaf(d) is not null) <= 1))
        {
            var parts = children.SelectMany(Visible).Select(Leaf).Where(p => p is not null).ToList();
            // A sidebar row shows its name on the button and again as a label: show it once.
            parts = parts.Where((p, i) => !parts.Take(i).Any(q => q == $"[{p}]")).ToList();
            if (parts.Count > 0)
                text.Append(' ', depth * 2).AppendLine(string.Join("  ", parts));
            return;
        }
        if (Leaf(element) is { } leaf)
        {
            text.Append(' ', depth * 2).AppendLine(leaf);
            if (element is PortalWebView { Handler: WebEngine engine })
                foreach (var link in engine.Links)
                    text.Append(' ', depth * 2 + 2).AppendLine($"link: {link.Text} -> {link.Href}{(link.NewWindow ? " (new window)" : "")}");
            return;
        }
        var indent = element is Border or Frame ? depth + 1 : depth;
        foreach (var child in children)
            Render(child, text, indent);
    }

    private static string? Leaf(Element e) => e switch
    {
        Label l when l.FormattedText is { } f => string.Concat(f.Spans.Select(s => s.Text)),
        Label l => string.IsNullOrEmpty(l.Text) ? null : l.Text,
        Button b => $"[{(string.IsNullOrEmpty(b.Text) ? SemanticProperties.GetDescription(b) : b.Text)}{(b.IsEnabled ? "" : " (disabled)")}]",
        Switch s => $"[{SemanticProperties.GetDescription(s)}: {(s.IsToggled ? "on" : "off")}]",
        Picker p => $"<{SemanticProperties.GetDescription(p) ?? p.Title}: {p.SelectedItem ?? "none"} | choices: {string.Join(", ", p.Items)}>",
        ProgressBar p => $"[{new string('#', (int)(p.Progress * 10))}{new string('.', 10 - (int)(p.Progress * 10))}]",
        Entry en => $"[{en.Placeholder}: {en.Text}]",
        BoxView { HeightRequest: > 0 and <= 2 } => "----",
        BoxView => "▌",
        PortalWebView { Handler: WebEngine engine } => $"{{web page: {engine.Title ?? "(untitled)"} at {engine.Current?.AbsoluteUri ?? "(nothing loaded)"}}}",
        _ => null,
    };

    /// <summary>The window's handler: no native window, only the MauiContext elements look up.</summary>
    private sealed class WindowStandIn : WindowHandler
    {
        protected override object CreatePlatformElement() => new object();
    }
}
