/*
 * Builds a scrollable page from the hotline directory: a header with who verified the numbers and
 * when, then one card per hotline with its description and numbers. Selecting a number copies it
 * and confirms through the notifier. Hotlines not yet verified say so on their card.
 */
using MIRALOR.OneStop.App.Services;
using MIRALOR.OneStop.Core.Models;

namespace MIRALOR.OneStop.App.Views;

public sealed class HotlinesView : ContentView
{
    public HotlinesView(HotlineDirectory directory, Notifier notifier)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 16,
            Padding = new Thickness(32, 28),
            MaximumWidthRequest = 860,
        };
        stack.Add(new Label { Text = "Emergency & campus hotlines", Style = Res<Style>("PageTitle") });

        // The verification line names only the parts that are set, e.g. "Verified 2025 by the DTO".
        if (directory.VerifiedOn is not null || directory.VerifiedBy is not null)
        {
            stack.Add(new Label
            {
                Text = "Verified" + (directory.VerifiedOn is null ? "" : $" {directory.VerifiedOn}")
                    + (directory.VerifiedBy is null ? "" : $" by {directory.VerifiedBy}"),
                Style = Res<Style>("Muted"),
            });
        }

        foreach (var hotline in directory.Hotlines)
        {
            var body = new VerticalStackLayout { Spacing = 6 };
            body.Add(new Label { Text = hotline.Name, Style = Res<Style>("SectionTitle") });
            if (hotline.Description is not null)
            {
                body.Add(new Label { Text = hotline.Description, Style = Res<Style>("Muted"), LineBreakMode = LineBreakMode.WordWrap });
            }
            if (!hotline.Verified)
            {
                body.Add(new Label { Text = "Not yet verified. Confirm with the office before relying on it.", FontSize = 12 }
                    .Also(l => l.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#B45309"), Color.FromArgb("#FBBF24"))));
            }
            if (hotline.Numbers.Count == 0)
            {
                body.Add(new Label { Text = "No number listed", Style = Res<Style>("Muted") });
            }
            foreach (var number in hotline.Numbers)
            {
                body.Add(new Button
                {
                    Text = number,
                    Style = Res<Style>("SecondaryButton"),
                    HorizontalOptions = LayoutOptions.Start,
                    Command = new Command(async () =>
                    {
                        await Clipboard.Default.SetTextAsync(number);
                        notifier.Show($"{hotline.Name}: {number} copied.");
                    }),
                }.Also(b => SemanticProperties.SetHint(b, $"Copies the {hotline.Name} number")));
            }
            stack.Add(new Border { Style = Res<Style>("Card"), Content = body });
        }

        Content = new ScrollView { Content = stack };
    }

    private static T Res<T>(string key) => MissionVisionView.Res<T>(key);
}
