/*
 * Code-behind whose constructor only builds the page's XAML-declared sidebar and overlay.
 */
using MIRALOR.OneStop.App.ViewModels;

namespace MIRALOR.OneStop.App.Views;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
