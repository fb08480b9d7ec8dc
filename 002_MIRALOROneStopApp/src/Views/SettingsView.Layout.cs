/*
 * Builds the settings view's visual tree in code: a scroll view of cards for appearance, updates,
 * privacy, diagnostics and about. Each control binds by name to SettingsViewModel members without
 * setting a source, so the bindings resolve against the view's BindingContext. Styles and colors
 * are read from application resources while the view is constructed.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MIRALOR.OneStop.App.ViewModels;

namespace MIRALOR.OneStop.App.Views;

public partial class SettingsView : ContentView
{
    private void InitializeComponent()
    {
        var scrollView = new ScrollView();
        var pageLayout = new VerticalStackLayout
        {
            Spacing = 16d,
            Padding = new Thickness(32, 28),
            MaximumWidthRequest = 860d
        };

        pageLayout.Children.Add(new Label { Text = "Settings", Style = StyleResource("PageTitle") });

        // Appearance
        var appearanceCard = new Border { Style = StyleResource("Card") };
        var appearanceStack = new VerticalStackLayout { Spacing = 12d };
        appearanceStack.Children.Add(new Label { Text = "Appearance", Style = StyleResource("SectionTitle") });
        appearanceStack.Children.Add(new Label
        {
            Text = "Choose light mode, dark mode, or follow your computer's setting.",
            Style = StyleResource("Muted")
        });

        var themeRow = new HorizontalStackLayout { Spacing = 8d };
        SemanticProperties.SetDescription(themeRow, "Theme");
        themeRow.Children.Add(CreateThemeButton("\u2600  Light", "Light", "Light mode", nameof(SettingsViewModel.IsLightTheme)));
        themeRow.Children.Add(CreateThemeButton("\u263E  Dark", "Dark", "Dark mode", nameof(SettingsViewModel.IsDarkTheme)));
        themeRow.Children.Add(CreateThemeButton("\u2699  System", "System", "Use system setting", nameof(SettingsViewModel.IsSystemTheme)));
        appearanceStack.Children.Add(themeRow);
        appearanceCard.Content = appearanceStack;
        pageLayout.Children.Add(appearanceCard);

        // Updates
        var updatesCard = new Border { Style = StyleResource("Card") };
        var updatesStack = new VerticalStackLayout { Spacing = 12d };
        updatesStack.Children.Add(new Label { Text = "Updates", Style = StyleResource("SectionTitle") });

        var versionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)),
            ColumnSpacing = 12d
        };
        var versionLabel = new Label { FontAttributes = FontAttributes.Bold };
        versionLabel.SetBinding(Label.TextProperty, new Binding(nameof(SettingsViewModel.CurrentVersion), stringFormat: "One Stop App {0}"));
        versionGrid.Children.Add(versionLabel);

        var lastCheckedLabel = new Label();
        Grid.SetRow(lastCheckedLabel, 1);
        lastCheckedLabel.SetBinding(Label.TextProperty, new Binding(nameof(SettingsViewModel.LastChecked), stringFormat: "Last checked: {0}"));
        lastCheckedLabel.Style = StyleResource("Muted");
        versionGrid.Children.Add(lastCheckedLabel);

        var checkButton = new Button { Text = "Check for updates" };
        Grid.SetColumn(checkButton, 1);
        Grid.SetRowSpan(checkButton, 2);
        checkButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.CheckCommand));
        checkButton.VerticalOptions = LayoutOptions.Center;
        versionGrid.Children.Add(checkButton);
        updatesStack.Children.Add(versionGrid);

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.UpdateStatus));
        statusLabel.SetBinding(SemanticProperties.DescriptionProperty, nameof(SettingsViewModel.UpdateStatus));
        updatesStack.Children.Add(statusLabel);

        var busyIndicator = new ActivityIndicator();
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(SettingsViewModel.IsBusy));
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsBusy));
        busyIndicator.HeightRequest = 20d;
        busyIndicator.HorizontalOptions = LayoutOptions.Start;
        updatesStack.Children.Add(busyIndicator);

        var releaseNotesPanel = new VerticalStackLayout();
        releaseNotesPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasReleaseNotes));
        releaseNotesPanel.Spacing = 6d;
        releaseNotesPanel.Children.Add(new Label { Text = "Release notes", FontAttributes = FontAttributes.Bold });

        var releaseNotesLabel = new Label();
        releaseNotesLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.ReleaseNotes));
        releaseNotesLabel.Style = StyleResource("Muted");
        releaseNotesPanel.Children.Add(releaseNotesLabel);

        var fullNotesButton = new Button { Text = "Full release notes", Style = StyleResource("SecondaryButton") };
        fullNotesButton.HorizontalOptions = LayoutOptions.Start;
        fullNotesButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.OpenReleaseNotesCommand));
        fullNotesButton.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.HasReleaseNotesUrl));
        releaseNotesPanel.Children.Add(fullNotesButton);
        updatesStack.Children.Add(releaseNotesPanel);

        var downloadPanel = new VerticalStackLayout();
        downloadPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.IsDownloading));
        downloadPanel.Spacing = 6d;

        var downloadProgress = new ProgressBar();
        downloadProgress.SetBinding(ProgressBar.ProgressProperty, nameof(SettingsViewModel.DownloadProgress));
        SemanticProperties.SetDescription(downloadProgress, "Download progress");
        downloadPanel.Children.Add(downloadProgress);

        var downloadGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto))
        };
        var downloadTextLabel = new Label();
        downloadTextLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.DownloadText));
        downloadTextLabel.Style = StyleResource("Muted");
        downloadGrid.Children.Add(downloadTextLabel);

        var cancelButton = new Button { Text = "Cancel" };
        Grid.SetColumn(cancelButton, 1);
        cancelButton.Style = StyleResource("SecondaryButton");
        cancelButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.CancelDownloadCommand));
        downloadGrid.Children.Add(cancelButton);
        downloadPanel.Children.Add(downloadGrid);
        updatesStack.Children.Add(downloadPanel);

        var updateActions = new HorizontalStackLayout { Spacing = 10d };
        var downloadButton = new Button { Text = "Download update" };
        downloadButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.DownloadCommand));
        downloadButton.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.CanDownload));
        updateActions.Children.Add(downloadButton);

        var installButton = new Button { Text = "Install update" };
        installButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.InstallCommand));
        installButton.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsViewModel.CanInstall));
        updateActions.Children.Add(installButton);
        updatesStack.Children.Add(updateActions);

        updatesStack.Children.Add(new BoxView { Style = StyleResource("Divider") });

        var autoCheckGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12d
        };
        var autoCheckText = new VerticalStackLayout();
        autoCheckText.Children.Add(new Label { Text = "Check for updates automatically" });
        autoCheckText.Children.Add(new Label { Text = "At startup and once a day while running", Style = StyleResource("Muted") });
        autoCheckGrid.Children.Add(autoCheckText);

        var autoCheckSwitch = new Switch();
        Grid.SetColumn(autoCheckSwitch, 1);
        autoCheckSwitch.SetBinding(Switch.IsToggledProperty, nameof(SettingsViewModel.AutoCheck));
        SemanticProperties.SetDescription(autoCheckSwitch, "Check for updates automatically");
        autoCheckGrid.Children.Add(autoCheckSwitch);
        updatesStack.Children.Add(autoCheckGrid);

        var channelGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 12d
        };
        var channelText = new VerticalStackLayout();
        channelText.Children.Add(new Label { Text = "Update channel" });
        channelText.Children.Add(new Label { Text = "Pilot receives releases before everyone else", Style = StyleResource("Muted") });
        channelGrid.Children.Add(channelText);

        var channelPicker = new Picker();
        Grid.SetColumn(channelPicker, 1);
        channelPicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.Channels));
        channelPicker.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.ChannelIndex));
        SemanticProperties.SetDescription(channelPicker, "Update channel");
        channelGrid.Children.Add(channelPicker);
        updatesStack.Children.Add(channelGrid);

        updatesCard.Content = updatesStack;
        pageLayout.Children.Add(updatesCard);

        // Privacy & sign-in
        var privacyCard = new Border { Style = StyleResource("Card") };
        var privacyStack = new VerticalStackLayout { Spacing = 12d };
        privacyStack.Children.Add(new Label { Text = "Privacy & sign-in", Style = StyleResource("SectionTitle") });
        privacyStack.Children.Add(new Label
        {
            Style = StyleResource("Muted"),
            Text = "One Stop App never stores your portal passwords. Each portal keeps you signed in with its own cookies, just like a web browser. To sign out, use the portal's own Log out button. On a shared computer, also clear browsing data before you leave."
        });

        var clearDataButton = new Button { Text = "Clear browsing data" };
        clearDataButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.ClearDataCommand));
        clearDataButton.HorizontalOptions = LayoutOptions.Start;
        SemanticProperties.SetHint(clearDataButton, "Signs you out of all portals");
        privacyStack.Children.Add(clearDataButton);
        privacyCard.Content = privacyStack;
        pageLayout.Children.Add(privacyCard);

        // Diagnostics
        var diagnosticsCard = new Border { Style = StyleResource("Card") };
        var diagnosticsStack = new VerticalStackLayout { Spacing = 12d };
        diagnosticsStack.Children.Add(new Label { Text = "Diagnostics", Style = StyleResource("SectionTitle") });
        diagnosticsStack.Children.Add(new Label
        {
            Style = StyleResource("Muted"),
            Text = "A local log helps the DTO help desk troubleshoot problems. It stays on this computer, and passwords, tokens and student numbers are removed before anything is written."
        });

        var logLocationLabel = new Label();
        logLocationLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.LogLocation));
        logLocationLabel.FontSize = 12d;
        logLocationLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
        diagnosticsStack.Children.Add(logLocationLabel);

        var copyDiagnosticsButton = new Button { Text = "Copy diagnostics", Style = StyleResource("SecondaryButton") };
        copyDiagnosticsButton.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.CopyDiagnosticsCommand));
        copyDiagnosticsButton.HorizontalOptions = LayoutOptions.Start;
        diagnosticsStack.Children.Add(copyDiagnosticsButton);
        diagnosticsCard.Content = diagnosticsStack;
        pageLayout.Children.Add(diagnosticsCard);

        // About
        var aboutCard = new Border { Style = StyleResource("Card") };
        var aboutStack = new VerticalStackLayout { Spacing = 6d };
        aboutStack.Children.Add(new Label { Text = "About", Style = StyleResource("SectionTitle") });
        aboutStack.Children.Add(new Label { Text = "One Stop App", FontAttributes = FontAttributes.Bold });
        aboutStack.Children.Add(new Label
        {
            Text = "Northbridge College \u00b7 Digital Transformation Office",
            Style = StyleResource("Muted")
        });

        var aboutVersionLabel = new Label();
        aboutVersionLabel.SetBinding(Label.TextProperty, new Binding(nameof(SettingsViewModel.CurrentVersion), stringFormat: "Version {0}"));
        aboutVersionLabel.Style = StyleResource("Muted");
        aboutStack.Children.Add(aboutVersionLabel);

        var catalogVersionLabel = new Label();
        catalogVersionLabel.SetBinding(Label.TextProperty, new Binding(nameof(SettingsViewModel.CatalogVersion), stringFormat: "Service directory {0}"));
        catalogVersionLabel.Style = StyleResource("Muted");
        aboutStack.Children.Add(catalogVersionLabel);

        var platformLabel = new Label();
        platformLabel.SetBinding(Label.TextProperty, nameof(SettingsViewModel.Platform));
        platformLabel.Style = StyleResource("Muted");
        aboutStack.Children.Add(platformLabel);

        aboutStack.Children.Add(new Label
        {
            Text = "Internal services (SMS, LMS, Koha) require the campus network or the authorized VPN.",
            Style = StyleResource("Muted"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        aboutCard.Content = aboutStack;
        pageLayout.Children.Add(aboutCard);

        scrollView.Content = pageLayout;
        Content = scrollView;
    }

    private static Button CreateThemeButton(string text, string theme, string description, string selectedPath)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.SetThemeCommand));
        // The theme name ("Light", "Dark" or "System") is what SetThemeCommand receives.
        button.CommandParameter = theme;
        SemanticProperties.SetDescription(button, description);
        button.Style = StyleResource("SecondaryButton");

        // While the bound flag, such as IsDarkTheme, matches "True", these setters override the
        // secondary style so the selected theme's button shows in the accent color.
        var selectedTrigger = new DataTrigger(typeof(Button))
        {
            Binding = new Binding(selectedPath),
            Value = "True"
        };
        selectedTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Resource("Accent") });
        selectedTrigger.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Resource("Accent") });
        selectedTrigger.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Colors.White });
        button.Triggers.Add(selectedTrigger);
        return button;
    }

    private static object Resource(string key) => Application.Current.Resources[key];

    /// <summary>
    /// The cast throws InvalidCastException if the key holds something other than a Style.
    /// </summary>
    private static Style StyleResource(string key) => (Style)Resource(key);
}
