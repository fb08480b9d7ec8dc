/*
 * Hosts every section in one content area, creating each section's view on first visit, caching it
 * by entry id and afterwards only switching which cached view is visible. Events from the
 * navigation service drive it: a section change swaps the visible view, and an external request
 * hands the entry's URL to the system launcher. Notices from the notifier appear as a fading
 * toast. Clearing browser data discards all cached portal browsers and rebuilds the current one if
 * it is in-app. The menu bar is built once in the constructor, and its View commands act on
 * whichever portal browser is showing.
 */
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.App.ViewModels;
using MIRALOR.OneStop.Core.Diagnostics;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Navigation;
using MIRALOR.OneStop.Core.Services;

namespace MIRALOR.OneStop.App.Views;

public partial class MainPage : ContentPage
{
    private readonly ShellViewModel _vm;
    private readonly INavigationService _nav;
    private readonly AppConfiguration _config;
    private readonly NavigationPolicy _policy;
    private readonly IConnectivityService _connectivity;
    private readonly IDiagnosticsService _diag;
    private readonly Notifier _notifier;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Views stay in ContentHost after creation and are hidden rather than removed, so a portal
    /// keeps its page when the user switches away and back.
    /// </summary>
    private readonly Dictionary<string, View> _views = new();
    /// <summary>
    /// Belongs to the toast currently waiting; cancelling it lets a newer message cut that toast's
    /// wait short.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    public MainPage(ShellViewModel vm, INavigationService nav, AppConfiguration config,
        NavigationPolicy policy, IConnectivityService connectivity, IDiagnosticsService diag,
        Notifier notifier, BrowserDataEvents browserEvents, IServiceProvider services)
    {
        InitializeComponent();
        _vm = vm;
        _nav = nav;
        _config = config;
        _policy = policy;
        _connectivity = connectivity;
        _diag = diag;
        _notifier = notifier;
        _services = services;
        BindingContext = vm;
        // Both sidebar lists draw their rows with the code-built template in MainPage.SidebarRow.cs.
        BindableLayout.SetItemTemplate(MainList, new DataTemplate(CreateSidebarRow));
        BindableLayout.SetItemTemplate(BottomList, new DataTemplate(CreateSidebarRow));

        SizeChanged += (_, _) => _vm.OnWidthChanged(Width);
        nav.SectionChanged += (_, e) => ShowSection(e.Current);
        nav.ExternalRequested += async (_, e) => await OpenExternalEntryAsync(e);
        // The toast changes UI elements, so it is marshalled to the main thread; the returned task
        // is deliberately discarded.
        notifier.Message += (_, m) => MainThread.BeginInvokeOnMainThread(() => _ = ShowToastAsync(m));
        browserEvents.Cleared += (_, _) => MainThread.BeginInvokeOnMainThread(ResetPortals);

        BuildMenuBar();
        // Shows the starting section right away instead of waiting for the first SectionChanged.
        ShowSection(nav.Current);
    }

    /// <summary>
    /// Null when the current section is a non-browser page such as hotlines, so the View menu
    /// commands then do nothing.
    /// </summary>
    private PortalBrowserView? ActivePortal =>
        _views.TryGetValue(_nav.Current.Id, out var v) ? v as PortalBrowserView : null;

    // ---- Content area ---------------------------------------------------

    private void ShowSection(PortalEntry entry)
    {
        if (!_views.TryGetValue(entry.Id, out var view))
        {
            view = CreateView(entry);
            _views[entry.Id] = view;
            ContentHost.Children.Add(view);
        }
        // Exactly one child stays visible: with three cached views, showing the second hides the
        // first and third.
        foreach (var child in ContentHost.Children.OfType<View>())
            child.IsVisible = child == view;
        if (view is PortalBrowserView browser)
            browser.Activate();
        _diag.Info($"Opened section '{entry.Id}'");
    }

    private View CreateView(PortalEntry entry)
    {
        // The fixed ids are matched before kind. Any other entry that is not in-app gets a
        // placeholder label.
        return entry.Id switch
        {
            "mission-vision" => new MissionVisionView(_config, _nav),
            "hotlines" => new HotlinesView(_config.Hotlines, _notifier),
            "settings" => new SettingsView(_services.GetRequiredService<SettingsViewModel>()),
            _ when entry.Kind == PortalKind.InApp
                => new PortalBrowserView(entry, _policy, _connectivity, _diag, _notifier),
            _ => new Label { Text = $"{entry.DisplayName} is not available.", Margin = 32 },
        };
    }

    private void ResetPortals()
    {
        // ToList takes a snapshot, because removing from _views while enumerating it would throw.
        foreach (var (id, view) in _views.Where(kv => kv.Value is PortalBrowserView).ToList())
        {
            ContentHost.Children.Remove(view);
            _views.Remove(id);
            view.DisconnectHandlers();
        }
        // Only an in-app current section needs a fresh browser; ShowSection finds no cached view
        // and creates one.
        if (_nav.Current.Kind == PortalKind.InApp)
            ShowSection(_nav.Current);
    }

    private async Task OpenExternalEntryAsync(PortalEntry entry)
    {
        // Entries without a URL are ignored silently.
        if (entry.Url is null) return;
        try
        {
            if (!await Launcher.Default.OpenAsync(entry.Url))
                throw new InvalidOperationException("No application opened the address.");
            _notifier.Show($"{entry.DisplayName} opened in your web browser.");
        }
        catch (Exception ex)
        {
            // On failure the user gets a dialog instead of the success notice.
            _diag.Warn($"Could not open {entry.Id} externally", ex);
            await Dialogs.AlertAsync(entry.DisplayName, "Your web browser could not be opened.");
        }
    }

    // ---- Sidebar interaction -------------------------------------------

    private void OnItemPointerEntered(object? sender, PointerEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is SidebarItemViewModel item)
            _vm.SetHovered(item);
    }

    private void OnItemPointerExited(object? sender, PointerEventArgs e)
    {
        // Clears the hover only if the exited item is still the hovered one, so a late exit event
        // does not wipe the neighbour the pointer has already entered.
        if ((sender as BindableObject)?.BindingContext is SidebarItemViewModel item && item.IsHovered)
            _vm.SetHovered(null);
    }

    // ---- Toast ----------------------------------------------------------

    private async Task ShowToastAsync(string message)
    {
        // Cancelling makes the older toast's delay throw, so that toast returns without hiding
        // anything.
        _toastCts?.Cancel();
        var cts = _toastCts = new CancellationTokenSource();
        ToastLabel.Text = message;
        SemanticScreenReader.Announce(message);
        Toast.IsVisible = true;
        await Toast.FadeToAsync(1, 150);
        try { await Task.Delay(3000, cts.Token); }
        catch (TaskCanceledException) { return; }
        await Toast.FadeToAsync(0, 250);
        // If a newer message arrived during the fade-out, it has already made the toast visible,
        // so hiding it here would swallow that message.
        if (!cts.IsCancellationRequested)
            Toast.IsVisible = false;
    }

    // ---- Menu bar ------------------------------------------------------

    private void BuildMenuBar()
    {
        var mods = DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst
            ? KeyboardAcceleratorModifiers.Cmd
            : KeyboardAcceleratorModifiers.Ctrl;

        var goMenu = new MenuBarItem { Text = "Go" };
        var n = 1;
        foreach (var item in _vm.AllItems)
        {
            var id = item.Id;
            var menuItem = new MenuFlyoutItem { Text = item.Name, Command = new Command(() => _nav.NavigateTo(id)) };
            // Only the first nine items get digit shortcuts: with twelve items, items 1–9 map to
            // modifier+1 through modifier+9 and items 10–12 get none.
            if (n <= 9)
                menuItem.KeyboardAccelerators.Add(new KeyboardAccelerator { Modifiers = mods, Key = n.ToString() });
            goMenu.Add(menuItem);
            n++;
        }

        var viewMenu = new MenuBarItem { Text = "View" };
        viewMenu.Add(Item("Back", () => ActivePortal?.GoBack(), mods, "["));
        viewMenu.Add(Item("Forward", () => ActivePortal?.GoForward(), mods, "]"));
        viewMenu.Add(Item("Reload", () => ActivePortal?.Reload(), mods, "R"));
        viewMenu.Add(Item("Portal Home", () => ActivePortal?.GoHome(), mods | KeyboardAcceleratorModifiers.Shift, "H"));
        // The task is discarded; when no portal is active, the null-conditional skips the call
        // entirely.
        viewMenu.Add(Item("Open in Browser", () => _ = ActivePortal?.OpenInBrowserAsync(), mods | KeyboardAcceleratorModifiers.Shift, "O"));
        viewMenu.Add(new MenuFlyoutSeparator());
        viewMenu.Add(Item("Toggle Sidebar", () => _vm.ToggleSidebarCommand.Execute(null), mods, "\\"));

        static MenuFlyoutItem Item(string text, Action action, KeyboardAcceleratorModifiers mods, string key)
        {
            var item = new MenuFlyoutItem { Text = text, Command = new Command(action) };
            item.KeyboardAccelerators.Add(new KeyboardAccelerator { Modifiers = mods, Key = key });
            return item;
        }

        MenuBarItems.Add(goMenu);
        MenuBarItems.Add(viewMenu);
    }
}
