/*
 * A small toolbar button that shows a path icon. Label is its screen-reader name and tooltip;
 * Clicked is raised when the button is pressed.
 */
using Microsoft.Maui.Controls.Shapes;

namespace MIRALOR.OneStop.App.Controls;

public class IconButton : ContentView
{
    /// <summary>
    /// Each change parses the markup into a Geometry with PathGeometryConverter. A null value
    /// clears the drawing.
    /// </summary>
    public static readonly BindableProperty IconProperty = BindableProperty.Create(
        nameof(Icon), typeof(string), typeof(IconButton),
        propertyChanged: (b, _, value) => ((IconButton)b)._path.Data = value is string data
            ? (Geometry)new PathGeometryConverter().ConvertFromInvariantString(data)!
            : null);

    public static readonly BindableProperty LabelProperty = BindableProperty.Create(
        nameof(Label), typeof(string), typeof(IconButton),
        propertyChanged: (b, _, value) =>
        {
            // Both values are set on the inner Button rather than the ContentView, because the
            // Button is the element that takes focus and clicks.
            var button = ((IconButton)b)._button;
            SemanticProperties.SetDescription(button, value as string);
            ToolTipProperties.SetText(button, value);
        });

    private readonly Button _button;
    private readonly Microsoft.Maui.Controls.Shapes.Path _path;

    public IconButton()
    {
        // The Button has no text and a transparent background, so the path drawn over it is all
        // that is seen.
        _button = new Button { Text = "", BackgroundColor = Colors.Transparent, BorderWidth = 0, CornerRadius = 6, WidthRequest = 36, HeightRequest = 36 };
        // The event is re-raised with the IconButton as sender, so handlers never see the inner
        // Button.
        _button.Clicked += (_, e) => Clicked?.Invoke(this, e);
        _path = new Microsoft.Maui.Controls.Shapes.Path
        {
            WidthRequest = 18,
            HeightRequest = 18,
            Aspect = Stretch.Uniform,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        // The fill switches between the two colours with the light or dark app theme.
        _path.SetAppThemeColor(Shape.FillProperty, Color.FromArgb("#174578"), Color.FromArgb("#7FB0EA"));
        // The path is added after the button, so it is drawn on top. Because the path is
        // InputTransparent, taps on the icon still reach the button.
        Content = new Grid { _button, _path };
    }

    public event EventHandler? Clicked;

    public string? Icon
    {
        get => (string?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
