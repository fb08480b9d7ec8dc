/*
 * Represents one sidebar tile. It exposes the portal entry's id, name, parsed icon and
 * accessibility hint, and derives its background from selection, hover and the current app theme.
 * Changes to selection or hover announce Background. RefreshTheme re-announces it after a theme
 * change, since the theme itself is not tracked here.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MIRALOR.OneStop.App.Controls;
using MIRALOR.OneStop.Core.Models;

namespace MIRALOR.OneStop.App.ViewModels;

public sealed class SidebarItemViewModel : ObservableObject
{
    private bool _isSelected;
    private bool _isHovered;
    /// <summary>
    /// Labels start visible; the shell hides them when the sidebar collapses.
    /// </summary>
    private bool _showLabel = true;

    public SidebarItemViewModel(PortalEntry entry, ICommand select)
    {
        Entry = entry;
        SelectCommand = select;
        // The icon's path markup is parsed into a Geometry once, at construction.
        Geometry = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(AppIcons.ForKey(entry.Icon))!;
    }

    public PortalEntry Entry { get; }
    public string Id => Entry.Id;
    public string Name => Entry.DisplayName;
    public Geometry? Geometry { get; }
    public ICommand SelectCommand { get; }

    /// <summary>
    /// The EduroamInfo check comes first, so it wins over the VPN hint. Other entries get an empty
    /// hint.
    /// </summary>
    public string AccessibleHint =>
        Entry.Kind == PortalKind.EduroamInfo ? "Opens in your web browser"
        : Entry.Network == NetworkType.CampusVpn ? "Requires the campus network or VPN"
        : "";

    public bool IsSelected
    {
        get => _isSelected;
        set { if (SetProperty(ref _isSelected, value)) OnPropertyChanged(nameof(Background)); }
    }

    public bool IsHovered
    {
        get => _isHovered;
        set { if (SetProperty(ref _isHovered, value)) OnPropertyChanged(nameof(Background)); }
    }

    public Color Background
    {
        get
        {
            var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
            // Selection outranks hover, so a hovered selected tile keeps the selected colour.
            if (IsSelected) return Color.FromArgb(dark ? "#1F3556" : "#E3ECF8");   // selected blue tile
            if (IsHovered) return Color.FromArgb(dark ? "#1A2638" : "#EEF2F8");    // hover alternate tile
            return Colors.Transparent;                                             // idle: no tile
        }
    }

    public void RefreshTheme()
    {
        OnPropertyChanged(nameof(Background));
    }

    public bool ShowLabel
    {
        get => _showLabel;
        set => SetProperty(ref _showLabel, value);
    }
}
