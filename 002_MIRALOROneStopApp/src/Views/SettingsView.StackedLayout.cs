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
using CustomSettings = MIRALOR.OneStop.App.ViewModels.SettingsViewModel;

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
            BindingContext = CustomSettings.Instance,
            Children =
            {
                new Label { Text = "Settings", FontSize = 24, FontAttributes = FontAttributes.Bold },

                // THEME SETTINGS
                new Label { Text = "Appearance", FontSize = 18, Margin = new Thickness(0, 20, 0, 10) },
                Bound(new Button { Text = "Light", CommandParameter = "Light" }, (Button.CommandProperty, nameof(CustomSettings.SetThemeCommand))),
                Bound(new Label { Text = "Light enabled" }, (VisualElement.IsVisibleProperty, nameof(CustomSettings.IsLightTheme))),
                Bound(new Button { Text = "Dark", CommandParameter = "Dark" }, (Button.CommandProperty, nameof(CustomSettings.SetThemeCommand))),
                Bound(new Label { Text = "Dark enabled" }, (VisualElement.IsVisibleProperty, nameof(CustomSettings.IsDarkTheme))),
                Bound(new Button { Text = "System", CommandParameter = "System" }, (Button.CommandProperty, nameof(CustomSettings.SetThemeCommand))),
                Bound(new Label { Text = "System enabled" }, (VisualElement.IsVisibleProperty, nameof(CustomSettings.IsSystemTheme))),

                // VERSION
                new Label { Text = "Version", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new Label { Text = "Version:" }, (Label.TextProperty, nameof(CustomSettings.CurrentVersion))),
                Bound(new Label { Text = "Last Checked:" }, (Label.TextProperty, nameof(CustomSettings.LastChecked))),
                Bound(new Button { Text = "Check for updates" }, (Button.CommandProperty, nameof(CustomSettings.CheckCommand))),
                Bound(new Label { Text = "Update status:" }, (Label.TextProperty, nameof(CustomSettings.UpdateStatus))),
                Bound(new Label(), (Label.TextProperty, nameof(CustomSettings.UpdateStatus))),

                // UPDATES
                new Label { Text = "Updates", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new ActivityIndicator(), (ActivityIndicator.IsRunningProperty, nameof(CustomSettings.IsBusy)), (VisualElement.IsVisibleProperty, nameof(CustomSettings.IsBusy))),
                Bound(new Label { Text = "Release notes available" }, (VisualElement.IsVisibleProperty, nameof(CustomSettings.HasReleaseNotes))),
                Bound(new Label { Text = "Release notes:" }, (Label.TextProperty, nameof(CustomSettings.ReleaseNotes))),
                Bound(new Button { Text = "Release notes URL" }, (Button.CommandProperty, nameof(CustomSettings.OpenReleaseNotesCommand)), (VisualElement.IsVisibleProperty, nameof(CustomSettings.HasReleaseNotesUrl))),
                Bound(new Label { Text = "Downloading" }, (VisualElement.IsVisibleProperty, nameof(CustomSettings.IsDownloading))),
                Bound(new Label { Text = "Progress" }, (Label.TextProperty, nameof(CustomSettings.DownloadProgress))),
                Bound(new Label { Text = "Download status:" }, (Label.TextProperty, nameof(CustomSettings.DownloadText))),
                Bound(new Button { Text = "Cancel download" }, (Button.CommandProperty, nameof(CustomSettings.CancelDownloadCommand))),
                Bound(new Button { Text = "Download" }, (Button.CommandProperty, nameof(CustomSettings.DownloadCommand)), (VisualElement.IsEnabledProperty, nameof(CustomSettings.CanDownload))),
                Bound(new Button { Text = "Install" }, (Button.CommandProperty, nameof(CustomSettings.InstallCommand)), (VisualElement.IsEnabledProperty, nameof(CustomSettings.CanInstall))),
                new Label { Text = "Auto-check" },
                Bound(new Switch(), (Switch.IsToggledProperty, nameof(CustomSettings.AutoCheck))),
                Bound(new Picker(), (Picker.ItemsSourceProperty, nameof(CustomSettings.Channels)), (Picker.SelectedIndexProperty, nameof(CustomSettings.ChannelIndex))),

                // DATA
                new Label { Text = "Data", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new Button { Text = "Clear all data" }, (Button.CommandProperty, nameof(CustomSettings.ClearDataCommand))),
                Bound(new Label { Text = "Log location:" }, (Label.TextProperty, nameof(CustomSettings.LogLocation))),
                Bound(new Button { Text = "Copy diagnostics to clipboard" }, (Button.CommandProperty, nameof(CustomSettings.CopyDiagnosticsCommand))),

                // OTHER
                new Label { Text = "Other", FontSize = 18, Margin = new Thickness(0, 30, 0, 10) },
                Bound(new Label { Text = "App version:" }, (Label.TextProperty, nameof(CustomSettings.CurrentVersion))),
                Bound(new Label { Text = "Catalog version:" }, (Label.TextProperty, nameof(CustomSettings.CatalogVersion))),
                Bound(new Label { Text = "Platform:" }, (Label.TextProperty, nameof(CustomSettings.Platform))),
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
