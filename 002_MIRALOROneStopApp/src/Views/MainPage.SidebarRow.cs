/*
 * Builds, in code, the visual tree for one sidebar row and resolves theme colours by resource key.
 * CreateSidebarRow layers a full-width button, a bound background, an accent bar, an icon and a
 * name label in a three-column grid, binding each to the row's view model. Hover events on the row
 * go to the page's item pointer handlers. FindResourceValue is called while each row is built, so
 * a missing key makes row construction throw.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MIRALOR.OneStop.App.ViewModels;

namespace MIRALOR.OneStop.App.Views {

    public partial class MainPage : ContentPage {

        // Builds one row of the sidebar; the binding context is a SidebarItemViewModel.
        internal object CreateSidebarRow() {
            // Column widths of 6, 40 and star give the selection bar, the centred 20x20 icon and
            // the name its own space, and the name takes whatever width is left.
            var grid = new Grid {
                HeightRequest = 40,
                Margin = new Thickness(8, 1),
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(6)),
                    new ColumnDefinition(new GridLength(40)),
                    new ColumnDefinition(GridLength.Star))
            };

            // Enter and exit are attached to the grid rather than the button, so hover feedback
            // covers the whole row.
            var pointer = new PointerGestureRecognizer();
            pointer.PointerEntered += OnItemPointerEntered;
            pointer.PointerExited += OnItemPointerExited;
            grid.GestureRecognizers.Add(pointer);

            // Added first, the button sits lowest in the z-order; every later child is
            // InputTransparent, so a click anywhere on the row reaches it.
            var selectButton = new Button {
                Text = "",
                BackgroundColor = Colors.Transparent,
                BorderWidth = 0,
                CornerRadius = 6
            };
            Grid.SetColumnSpan(selectButton, 3);
            selectButton.SetBinding(Button.CommandProperty, nameof(SidebarItemViewModel.SelectCommand));
            // A click runs SelectCommand with this row's Id as its parameter.
            selectButton.SetBinding(Button.CommandParameterProperty, nameof(SidebarItemViewModel.Id));
            // Description and tooltip come from Name, so the name stays available to screen
            // readers and on hover when ShowLabel hides the visible label.
            selectButton.SetBinding(SemanticProperties.DescriptionProperty, nameof(SidebarItemViewModel.Name));
            selectButton.SetBinding(SemanticProperties.HintProperty, nameof(SidebarItemViewModel.AccessibleHint));
            selectButton.SetBinding(ToolTipProperties.TextProperty, nameof(SidebarItemViewModel.Name));
            grid.Children.Add(selectButton);

            // Drawn above the button with the bound Background colour; InputTransparent keeps it
            // from swallowing clicks.
            var background = new Border {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
                InputTransparent = true
            };
            Grid.SetColumnSpan(background, 3);
            background.SetBinding(VisualElement.BackgroundColorProperty, nameof(SidebarItemViewModel.Background));
            grid.Children.Add(background);

            var indicator = new BoxView {
                WidthRequest = 3,
                HeightRequest = 18,
                CornerRadius = new CornerRadius(2),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            Grid.SetColumn(indicator, 0);
            indicator.SetBinding(VisualElement.IsVisibleProperty, nameof(SidebarItemViewModel.IsSelected));
            // Both keys are resolved now, so the light and dark values must each exist or building
            // the row throws KeyNotFoundException.
            indicator.SetAppTheme<object>(BoxView.ColorProperty, FindResourceValue("Accent"), FindResourceValue("AccentDark"));
            grid.Children.Add(indicator);

            var icon = new Microsoft.Maui.Controls.Shapes.Path {
                WidthRequest = 20,
                HeightRequest = 20,
                Aspect = Stretch.Uniform,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            Grid.SetColumn(icon, 1);
            icon.SetBinding(Microsoft.Maui.Controls.Shapes.Path.DataProperty, nameof(SidebarItemViewModel.Geometry));
            icon.SetAppTheme<object>(Shape.FillProperty, FindResourceValue("Primary"), FindResourceValue("PrimaryDark"));
            grid.Children.Add(icon);

            var label = new Label {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                InputTransparent = true
            };
            Grid.SetColumn(label, 2);
            label.SetBinding(Label.TextProperty, nameof(SidebarItemViewModel.Name));
            label.SetBinding(VisualElement.IsVisibleProperty, nameof(SidebarItemViewModel.ShowLabel));
            SemanticProperties.SetDescription(label, "");

            // While the bound IsSelected matches the trigger value, the name is bold; when it
            // stops matching, the setter is undone and the normal weight returns.
            var selectedTrigger = new DataTrigger(typeof(Label)) {
                Binding = new Binding(nameof(SidebarItemViewModel.IsSelected)),
                Value = "True"
            };
            selectedTrigger.Setters.Add(new Setter {
                Property = Label.FontAttributesProperty,
                Value = FontAttributes.Bold
            });
            label.Triggers.Add(selectedTrigger);
            grid.Children.Add(label);

            return grid;
        }

        /// <summary>
        /// Searches the page's Resources first, then the application's when one exists, so a key
        /// defined in both returns the page's value. A key found in neither throws instead of
        /// returning null.
        /// </summary>
        private object FindResourceValue(string key) {
            if (Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
