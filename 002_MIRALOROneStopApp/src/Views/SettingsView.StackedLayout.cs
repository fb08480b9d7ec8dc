/*
 * Builds the whole settings screen in code as one vertical stack. The stack's binding context is
 * the shared settings view-model instance, so every child resolves its bindings against that one
 * object. Section headings are plain labels. Each changing value or action is wired through the
 * Bound helper, which attaches property-to-path pairs and hands the same view back for inline use.
 * Theme choice goes through one command whose parameter tells the buttons apart, while update,
 * download, install and data actions each map to their own command.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MIRALOR.OneStop.App.ViewModels;

namespace MIRALOR.OneStop.App.Views;

public partial class SettingsView : ContentView
{
    /// <summary>
    /// The constructor keeps no references to its children, so after construction the screen's
    /// state lives only in the view-model the bindings point at.
    /// </summary>
    public SettingsView()
    {
        // BindingContext is set once on the stack and children inherit it when added, so bindings
        // attached inside Bound before a child joins the stack start resolving once it is
        // inserted. Paths use nameof on the view-model type, so renaming a property there breaks
        // the build instead of leaving a binding that resolves to nothing. The three theme buttons
        // share SetThemeCommand and differ only in CommandParameter, the ThemePreference name
        // that SetTheme reads. Switch.IsToggled and Picker.SelectedIndex bind two-way by
        // default, so user changes write AutoCheck and ChannelIndex back.
        Content = new VerticalStackLayout
        {
            BindingContext = SettingsViewModel.Instance,
            Children =
            {
                new Label { Text = "Settings", FontSize = 24, FontAttributes = FontAttributes.Bold },

                // THEME SETTINGS
                new Label { Text = "Appearance", FontSize = 18, Margin = new Thickness(0, 20, 0, 10) },
                Bound(new Button { Text = "Light", CommandParameter = "Light" }, (Button.CommandProperty, nameof(SettingsViewModel.SetThemeCommand))),
                Bound(new Label { Text = "Light enabled" }, (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsLightTheme))),
                Bound(new Button { Text = "Dark", CommandParameter = "Dark" }, (Button.CommandProperty, nameof(SettingsViewModel.SetThemeCommand))),
                Bound(new Label { Text = "Dark enabled" }, (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsDarkTheme))),
                Bound(new Button { Text = "System", CommandParameter = "System" }, (Button.CommandProperty, nameof(SettingsViewModel.SetThemeCommand))),
                Bound(new Label { Text = "System enabled" }, (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsSystemTheme))),

                // VERSION
                new Label { Text = "Version", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new Label { Text = "Version:" }, (Label.TextProperty, nameof(SettingsViewModel.CurrentVersion))),
                Bound(new Label { Text = "Last Checked:" }, (Label.TextProperty, nameof(SettingsViewModel.LastChecked))),
                Bound(new Button { Text = "Check for updates" }, (Button.CommandProperty, nameof(SettingsViewModel.CheckCommand))),
                Bound(new Label { Text = "Update status:" }, (Label.TextProperty, nameof(SettingsViewModel.UpdateStatus))),
                Bound(new Label(), (Label.TextProperty, nameof(SettingsViewModel.UpdateStatus))),

                // UPDATES
                new Label { Text = "Updates", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new ActivityIndicator(), (ActivityIndicator.IsRunningProperty, nameof(SettingsViewModel.IsBusy)), (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsBusy))),
                Bound(new Label { Text = "Release notes available" }, (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasReleaseNotes))),
                Bound(new Label { Text = "Release notes:" }, (Label.TextProperty, nameof(SettingsViewModel.ReleaseNotes))),
                Bound(new Button { Text = "Release notes URL" }, (Button.CommandProperty, nameof(SettingsViewModel.OpenReleaseNotesCommand)), (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasReleaseNotesUrl))),
                Bound(new Label { Text = "Downloading" }, (VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsDownloading))),
                Bound(new Label { Text = "Progress" }, (Label.TextProperty, nameof(SettingsViewModel.DownloadProgress))),
                Bound(new Label { Text = "Download status:" }, (Label.TextProperty, nameof(SettingsViewModel.DownloadText))),
                Bound(new Button { Text = "Cancel download" }, (Button.CommandProperty, nameof(SettingsViewModel.CancelDownloadCommand))),
                Bound(new Button { Text = "Download" }, (Button.CommandProperty, nameof(SettingsViewModel.DownloadCommand)), (VisualElement.IsEnabledProperty, nameof(SettingsViewModel.CanDownload))),
                Bound(new Button { Text = "Install" }, (Button.CommandProperty, nameof(SettingsViewModel.InstallCommand)), (VisualElement.IsEnabledProperty, nameof(SettingsViewModel.CanInstall))),
                new Label { Text = "Auto-check" },
                Bound(new Switch(), (Switch.IsToggledProperty, nameof(SettingsViewModel.AutoCheck))),
                Bound(new Picker(), (Picker.ItemsSourceProperty, nameof(SettingsViewModel.Channels)), (Picker.SelectedIndexProperty, nameof(SettingsViewModel.ChannelIndex))),

                // DATA
                new Label { Text = "Data", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new Button { Text = "Clear all data" }, (Button.CommandProperty, nameof(SettingsViewModel.ClearDataCommand))),
                Bound(new Label { Text = "Log location:" }, (Label.TextProperty, nameof(SettingsViewModel.LogLocation))),
                Bound(new Button { Text = "Copy diagnostics to clipboard" }, (Button.CommandProperty, nameof(SettingsViewModel.CopyDiagnosticsCommand))),

                // OTHER
                new Label { Text = "Other", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new Label { Text = "App version:" }, (Label.TextProperty, nameof(SettingsViewModel.CurrentVersion))),
                Bound(new Label { Text = "Catalog version:" }, (Label.TextProperty, nameof(SettingsViewModel.CatalogVersion))),
                Bound(new Label { Text = "Platform:" }, (Label.TextProperty, nameof(SettingsViewModel.Platform))),
            }
        };
    }

    /// <summary>
    /// Attaches each (property, path) pair to the view in the order given and returns the same
    /// instance typed as T, so it can sit directly in the Children initializer. For example, the
    /// activity indicator passes two pairs, so both IsRunning and IsVisible follow IsBusy.
    /// </summary>
    private static T Bound<T>(T view, params (BindableProperty Property, string Path)[] bindings) where T : BindableObject
    {
        // An empty bindings array skips the loop and returns the view unbound. A property listed
        // twice keeps only the later binding, because SetBinding replaces any earlier binding on
        // that property.
        foreach (var binding in bindings)
            view.SetBinding(binding.Property, binding.Path);
        return view;
    }
}
