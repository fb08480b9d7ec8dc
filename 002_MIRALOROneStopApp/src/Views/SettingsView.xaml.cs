/*
 * Loads the view's markup, then makes the supplied view model its binding context.
 */
using MIRALOR.OneStop.App.ViewModels;

namespace MIRALOR.OneStop.App.Views;

public partial class SettingsView : ContentView
{
    public SettingsView(SettingsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
