/*
 * Assembles the main window by binding the sidebar's width and content to the injected view model,
 * then adding the content host to the root grid.
 */
using MIRALOR.OneStop.App.ViewModels;

namespace MIRALOR.OneStop.App.Views;

public partial class MainPage : ContentPage
{
    public MainPage(ShellViewModel sidebar, ContentHostPage contentHost)
    {
        InitializeComponent();
        SidebarColumn.SetBinding(VisualElement.WidthRequestProperty, nameof(ShellViewModel.SidebarWidth));
        SidebarContent.BindingContext = sidebar;

        HostHome.BindingContext = sidebar.Home;
        contentHost.SetMainPageContent(ContentHostPage.BuildMainContent());
        RootLayout.Add(contentHost);
        // Row 0, column 1 puts the host in the root grid's second column.
        Grid.SetRow(contentHost, 0);
        Grid.SetColumn(contentHost, 1);
    }
}
