/*
 * Drives the main window's sidebar. It builds one item per catalog entry, split into main and
 * bottom lists, and keeps their selection, hover, label and tile colours in sync. It also owns the
 * collapse rule and the update banner. Below the width breakpoint the sidebar is collapsed unless
 * temporarily expanded; that expansion is reset on each mode switch and never saved. Above it, the
 * saved preference applies. Navigation changes resync selection, update events set the banner on
 * the main thread, and theme changes refresh tile colours.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using MIRALOR.OneStop.App.Controls;
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.Core.Catalog;
using MIRALOR.OneStop.Core.Navigation;
using MIRALOR.OneStop.Core.Services;
using MIRALOR.OneStop.Core.Updates;

namespace MIRALOR.OneStop.App.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    public const double ExpandedWidth = 264;
    public const double CollapsedWidth = 64;
    private const double CompactBreakpoint = 900;

    private readonly AppPreferences _prefs;
    private readonly INavigationService _nav;
    private bool _isNarrow;
    /// <summary>
    /// Temporary expansion used only in narrow mode; it is never written to preferences.
    /// </summary>
    private bool _expandedWhileNarrow;
    private string? _updateBanner;

    public ObservableCollection<SidebarItemViewModel> Items { get; } = new();
    public ObservableCollection<SidebarItemViewModel> BottomItems { get; } = new();

    public ShellViewModel(
        IPortalCatalogService catalog,
        INavigationService nav,
        AppPreferences prefs,
        UpdateCoordinator updates)
    {
        _nav = nav;
        _prefs = prefs;

        // One command is shared by every item and navigates by the id passed from the tile.
        ICommand select = new Command<string>(id => _nav.NavigateTo(id));
        foreach (var entry in catalog.Entries)
        {
            var item = new SidebarItemViewModel(entry, select);
            (entry.PinnedBottom ? BottomItems : Items).Add(item);
        }

        ToggleSidebarCommand = new Command(ToggleSidebar);
        OpenSettingsFromBannerCommand = new Command(() =>
        {
            // The banner is cleared before navigating, so it does not reappear on return.
            UpdateBanner = null;
            _nav.NavigateTo("settings");
        });
        DismissBannerCommand = new Command(() => UpdateBanner = null);

        nav.SectionChanged += (_, _) => SyncSelection();
        updates.UpdateAvailable += (_, r) => MainThread.BeginInvokeOnMainThread(() =>
            UpdateBanner = $"One Stop App {r.Manifest!.Version} is available.");

        // Establishes initial selection and label visibility before any event fires.
        SyncSelection();
        ApplyCollapse();

        // Re-evaluate tile colors when the appearance mode changes.
        if (Application.Current is { } app)
        {
            app.RequestedThemeChanged += (_, _) => RefreshTiles();
        }
        App.ThemeApplied += (_, _) => RefreshTiles();
    }

    /// <summary>
    /// Marks the given item as hovered and resets all other items.
    /// </summary>
    public void SetHovered(SidebarItemViewModel? item)
    {
        // Reference equality leaves at most one item hovered. An item not in either list clears
        // every hover.
        foreach (var m in AllItems)
            m.IsHovered = ReferenceEquals(m, item);
    }

    public IEnumerable<SidebarItemViewModel> AllItems => Items.Concat(BottomItems);

    public ICommand ToggleSidebarCommand { get; }
    public ICommand OpenSettingsFromBannerCommand { get; }
    public ICommand DismissBannerCommand { get; }

    public string AppTitle => "One Stop App";
    public string VersionText => $"Version {AppVersion.Current}";
    /// <summary>
    /// For example, at width 800 the mode is narrow, so the sidebar is collapsed unless toggled
    /// open. At 1200 the saved preference decides.
    /// </summary>
    public bool IsCollapsed => _isNarrow ? !_expandedWhileNarrow : _prefs.SidebarCollapsed;
    public double SidebarWidth => IsCollapsed ? CollapsedWidth : ExpandedWidth;
    public string ToggleLabel => IsCollapsed ? "Expand navigation" : "Collapse navigation";

    public string? UpdateBanner
    {
        get => _updateBanner;
        set { if (SetProperty(ref _updateBanner, value)) OnPropertyChanged(nameof(HasUpdateBanner)); }
    }

    public bool HasUpdateBanner => !string.IsNullOrEmpty(_updateBanner);

    public void OnWidthChanged(double width)
    {
        // A width of 0 or less, as before layout, counts as wide. Exactly 900 is also wide.
        var narrow = width > 0 && width < CompactBreakpoint;
        // Resizing within the same mode keeps any temporary expansion.
        if (narrow == _isNarrow) return;
        _isNarrow = narrow;
        _expandedWhileNarrow = false;
        ApplyCollapse();
    }

    private void ToggleSidebar()
    {
        // In narrow mode, toggling flips only the temporary flag. In wide mode, it flips the saved
        // preference.
        if (_isNarrow)
        {
            _expandedWhileNarrow = !_expandedWhileNarrow;
        }
        else
        {
            _prefs.SidebarCollapsed = !_prefs.SidebarCollapsed;
        }
        ApplyCollapse();
    }

    private void ApplyCollapse()
    {
        foreach (var item in AllItems)
            item.ShowLabel = !IsCollapsed;
        OnPropertyChanged(nameof(IsCollapsed));
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(ToggleLabel));
    }

    private void SyncSelection()
    {
        foreach (var item in AllItems)
            item.IsSelected = item.Id == _nav.Current.Id;
    }

    private void RefreshTiles()
    {
        // Theme events are marshalled to the main thread before each tile re-announces its
        // background.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var item in AllItems) item.RefreshTheme();
        });
    }
}
