/*
 * Builds a scrollable page from the configuration's mission-vision content and the service
 * catalog, all inside the constructor. A header, an optional approval notice, the statement cards,
 * grouped value lists, goals and a source line are stacked in order. Below them sits a wrapping
 * set of quick-access cards, and tapping one asks the navigation service to open that entry by id.
 * Cards that belong side by side are created through Pair, which records each grid with its
 * children so a later size change can rebuild every pair as one column or two. Styles are fetched
 * by key from the application resources as each element is created.
 */
using Microsoft.Maui.Controls.Shapes;
using MIRALOR.OneStop.App.Controls;
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.Core.Models;
using MIRALOR.OneStop.Core.Navigation;

namespace MIRALOR.OneStop.App.Views;

/// <summary>
/// Identity page: MIRALOR's official Mandate, Vision, Mission and Core Values, laid out as
/// readable cards, with the quick-access services from the catalog underneath. The text
/// comes from configuration - it is never hard-coded here.
/// </summary>
public sealed class MissionVisionView : ContentView
{
    /// <summary>
    /// The element tree is built once here; after construction only the arrangement inside the pair
    /// grids changes, driven by the SizeChanged handler at the end.
    /// </summary>
    public MissionVisionView(AppConfiguration config, INavigationService nav)
    {
        var content = config.MissionVision;

        // Everything below is added to this single stack, so the order of the Add calls is the
        // order on screen. The width cap keeps lines readable on very wide windows.
        var stack = new VerticalStackLayout
        {
            Spacing = 20,
            Padding = new Thickness(32, 28),
            MaximumWidthRequest = 1100,
        };

        // Heading with the university identity mark.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 18,
        };
        // Added with no row or column, so the logo lands in the Auto-width column 0.
        header.Add(new Image
        {
            WidthRequest = 120,
            HeightRequest = 120,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center,
            AutomationId = "MiralorLogo",
        }.Also(i =>
        {
            // The first source is used in the light theme and the second in the dark theme; MAUI
            // switches them when the app theme changes.
            i.SetAppTheme(Image.SourceProperty, "miralor_logo.png", "miralor_logo_dark.png");
            SemanticProperties.SetDescription(i, "Example Academy logo");
        }));
        // The title block goes into the Star column (column 1, row 0) and takes the width left
        // after the logo.
        header.Add(new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 2,
        }.Also(text =>
        {
            text.Add(new Label { Text = content.Heading, Style = Res<Style>("PageTitle"), FontSize = 28 });
            text.Add(new Label
            {
                Text = "Mandate, Vision, Mission & Core Values",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
            });
            // The tagline is optional; when it is empty the title block has just two lines.
            if (!string.IsNullOrEmpty(content.Tagline))
            {
                text.Add(new Label { Text = content.Tagline, Style = Res<Style>("Muted"), FontSize = 14 });
            }
        }), 1, 0);
        stack.Add(header);

        // Statements that are not approved are flagged rather than presented as the
        // university's official statement.
        if (!content.Approved)
        {
            // The notice appears only when the content is not marked Approved; the statement cards
            // are still shown below it.
            stack.Add(new Border { Style = Res<Style>("Notice") }.Also(notice =>
            {
                notice.Content = new Label
                {
                    Text = "The official statements are awaiting approval for publication. " +
                           "Please refer to the MIRALOR website for the current text.",
                };
            }));
        }

        // Vision / Mission.
        stack.Add(Pair(Statement("Our Vision", content.Vision), Statement("Our Mission", content.Mission)));

        var acrostics = new List<View>();
        // The property pattern skips a group that is null or has no items, so an empty group never
        // produces an empty card.
        if (content.CoreValues is { Items.Count: > 0 } cv)
        {
            acrostics.Add(Acrostic(cv));
        }

        if (content.Framework is { Items.Count: > 0 } framework)
        {
            acrostics.Add(Acrostic(framework));
        }

        // Groups are paired two by two. With only one group, the pair gets a null second view and
        // fills just its first slot.
        for (var i = 0; i < acrostics.Count; i += 2)
        {
            stack.Add(Pair(acrostics[i], i + 1 < acrostics.Count ? acrostics[i + 1] : null));
        }

        if (content.Goals.Count > 0)
        {
            stack.Add(new Label { Text = "Primary & Strategic Goals", Style = Res<Style>("SectionTitle") });
            // Each goal becomes a titled statement card. With three goals, for example, the loop
            // makes pairs (0, 1) and then (2, null).
            var goals = content.Goals.Select(g => (View)Statement(g.Title, g.Text)).ToList();
            for (var i = 0; i < goals.Count; i += 2)
            {
                stack.Add(Pair(goals[i], i + 1 < goals.Count ? goals[i + 1] : null));
            }
        }

        // The retrieval note is appended only when present, e.g. "Source: X" or "Source: X
        // (retrieved Y)".
        if (content.Source is not null)
        {
            stack.Add(new Label
            {
                Text = $"Source: {content.Source}" +
                       (content.RetrievedOn is null ? "" : $" (retrieved {content.RetrievedOn})"),
                Style = Res<Style>("Muted"),
                FontSize = 11,
            });
        }

        // Quick access to the services from the catalog.
        stack.Add(new Label
        {
            Text = "Quick access",
            Style = Res<Style>("SectionTitle"),
            Margin = new Thickness(0, 8, 0, 0),
        });
        var quick = new FlexLayout { Wrap = FlexWrap.Wrap };
        // Only entries flagged QuickAccess are shown, in catalog order. Each lambda captures its
        // own foreach variable, so every card opens its own entry's id.
        foreach (var entry in config.Catalog.Entries.Where(e => e.QuickAccess))
        {
            quick.Add(ServiceCard(entry, () => nav.NavigateTo(entry.Id)));
        }

        stack.Add(quick);

        Content = new ScrollView { Content = stack };

        // A width of 0 occurs before the first real layout, so it counts as wide. Below 820 the
        // pairs stack, and from 820 up they sit side by side.
        SizeChanged += (_, _) => LayoutPairs(Width > 0 && Width < 820);
    }

    // Pairs adapt to the window: two columns side by side on desktop, stacked on a phone.
    private readonly List<(Grid grid, View first, View? second)> _pairs = [];
    /// <summary>
    /// Null until the first size change, so that first call always differs and runs an arrangement.
    /// </summary>
    private bool? _narrow;

    /// <summary>
    /// Field initializers run before the constructor body, so _pairs already exists when the
    /// constructor calls this method. Every grid starts in the two-column layout.
    /// </summary>
    private Grid Pair(View first, View? second)
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        // Recording the grid with both views lets LayoutPairs re-place them later without
        // rebuilding the cards.
        _pairs.Add((grid, first, second));
        Arrange(grid, first, second, narrow: false);
        return grid;
    }

    private void LayoutPairs(bool narrow)
    {
        // The early return skips rebuilding when the width stays on the same side of the
        // threshold, since SizeChanged fires on every resize.
        if (_narrow == narrow)
        {
            return;
        }

        _narrow = narrow;
        foreach (var (grid, first, second) in _pairs)
        {
            Arrange(grid, first, second, narrow);
        }
    }

    private static void Arrange(Grid grid, View first, View? second, bool narrow)
    {
        // The children are removed before being re-added with new positions. The definitions are
        // cleared too, so the grid switches cleanly between one column with two rows and two
        // columns with one row.
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        if (narrow)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(first, 0, 0);
            if (second is not null)
            {
                grid.Add(second, 0, 1);
            }
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(first, 0, 0);
            if (second is not null)
            {
                grid.Add(second, 1, 0);
            }
        }
    }

    /// <summary>
    /// A card holds a section-style title over a word-wrapped body text.
    /// </summary>
    private static Border Statement(string title, string text)
    {
        var body = new VerticalStackLayout
        {
            Spacing = 8,
        };
        body.Add(new Label { Text = title, Style = Res<Style>("SectionTitle") });
        body.Add(new Label { Text = text, FontSize = 15, LineHeight = 1.3, LineBreakMode = LineBreakMode.WordWrap });
        return new Border { Style = Res<Style>("Card"), Content = body };
    }

    /// <summary>
    /// The description line appears only when set. Each item is a row with a square badge showing
    /// its first character, e.g. an item "Integrity" gets the badge "I", beside the full item text.
    /// </summary>
    private static Border Acrostic(StatementGroup group)
    {
        var body = new VerticalStackLayout
        {
            Spacing = 10,
        };
        body.Add(new Label { Text = group.Heading, Style = Res<Style>("SectionTitle") });
        if (group.Description is not null)
        {
            body.Add(new Label { Text = group.Description, Style = Res<Style>("Muted"), LineBreakMode = LineBreakMode.WordWrap });
        }

        foreach (var item in group.Items)
        {
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 12,
            };
            row.Add(new Border
            {
                WidthRequest = 32,
                HeightRequest = 32,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                VerticalOptions = LayoutOptions.Start,
                Content = new Label
                {
                    Text = item[..1],
                    TextColor = Colors.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 16,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                },
            }.Also(badge =>
            {
                badge.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#174578"), Color.FromArgb("#2563EB"));
                SemanticProperties.SetDescription(badge, "");
            }));
            row.Add(new Label { Text = item, FontSize = 15, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap }, 1, 0);
            body.Add(row);
        }

        return new Border { Style = Res<Style>("Card"), Content = body };
    }

    private static View ServiceCard(PortalEntry entry, Action open)
    {
        // The patterns are tried in order, so an External entry shows "Opens in browser" even if
        // its network is CampusVpn. Any other entry gets no state line.
        var stateText = entry switch
        {
            { Kind: PortalKind.External } => "Opens in browser",
            { Network: NetworkType.CampusVpn } => "Campus network / VPN",
            _ => "",
        };
        // The icon key is turned into a path string, which is parsed into geometry with the
        // invariant culture and scaled uniformly into 26×26.
        var icon = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = (Geometry)new PathGeometryConverter()
                .ConvertFromInvariantString(AppIcons.ForKey(entry.Icon))!,
            WidthRequest = 26,
            HeightRequest = 26,
            Aspect = Stretch.Uniform,
            HorizontalOptions = LayoutOptions.Start,
            InputTransparent = true,
        }.Also(p => p.SetAppThemeColor(Shape.FillProperty, Color.FromArgb("#174578"), Color.FromArgb("#7FB0EA")));

        // The text stack is input-transparent so taps fall through to the button beneath it.
        var text = new VerticalStackLayout { Spacing = 4, InputTransparent = true };
        text.Add(icon);
        text.Add(new Label { Text = entry.DisplayName, FontAttributes = FontAttributes.Bold, FontSize = 15, Margin = new Thickness(0, 6, 0, 0) });
        if (entry.Description is not null)
        {
            text.Add(new Label { Text = entry.Description, Style = Res<Style>("Muted") });
        }

        // The empty-string default from the switch means no state label and no accessibility hint.
        if (stateText.Length > 0)
        {
            text.Add(new Label { Text = stateText, Style = Res<Style>("Muted"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
        }

        // The button gives the whole card its tap target and screen-reader name. The visible
        // content is drawn by the stack above it.
        var action = new Button
        {
            Text = "",
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Command = new Command(open),
        }.Also(b =>
        {
            SemanticProperties.SetDescription(b, $"Open {entry.DisplayName}");
            if (stateText.Length > 0)
            {
                SemanticProperties.SetHint(b, stateText);
            }
        });

        // The button is added first and the text second, so in this single-cell grid the text
        // draws on top while the button still receives the input.
        var inner = new Grid();
        inner.Add(action);
        inner.Add(text);

        var card = new Border
        {
            Style = Res<Style>("Card"),
            Content = inner,
            Padding = 16,
            WidthRequest = 220,
            HeightRequest = 136,
            Margin = new Thickness(0, 0, 14, 14),
        };

        // One hover highlight shared by mouse, trackpad and pen pointers.
        var pointer = new PointerGestureRecognizer();
        // Assigning Stroke directly replaces the theme-bound stroke, so on exit the theme colours
        // are bound again instead of left at the hover colour.
        pointer.PointerEntered += (_, _) => card.Stroke = Color.FromArgb("#2563EB");
        pointer.PointerExited += (_, _) =>
            card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E2E7EF"), Color.FromArgb("#2A3548"));
        card.GestureRecognizers.Add(pointer);

        return card;
    }

    /// <summary>
    /// The resource must exist in the application's resources under this key and be of type T; the
    /// direct cast offers no fallback.
    /// </summary>
    internal static T Res<T>(string key) => (T)Application.Current!.Resources[key];
}

internal static class FluentExtensions
{
    /// <summary>
    /// Runs the action on the value and returns that same value. This lets calls that are not
    /// property setters, such as theme bindings or semantic properties, follow an object
    /// initializer inside one expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
