using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Models;
using Windows.UI;

namespace SoundyNative.Controls;

public static class TrackFormatBadge
{
    public static void AddAi(Grid cover, Track track, bool compact = false)
    {
        if (!track.IsAiGenerated)
            return;

        compact |= cover.Width is > 0 and < 70;
        var badge = new Border
        {
            HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = compact && track.IsFlac ? VerticalAlignment.Bottom : VerticalAlignment.Top,
            Margin = new Thickness(compact ? 3 : 7),
            Padding = new Thickness(compact ? 4 : 6, 2, compact ? 4 : 6, 2),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(226, 11, 11, 16)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(105, 191, 177, 247)),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "ai",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 219, 210, 255)),
                FontSize = compact ? 8 : 9,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 35
            }
        };
        AutomationProperties.SetName(badge, "В метаданных трека указано AI");
        cover.Children.Add(badge);
    }

    public static void AddFlac(Grid cover, Track track)
    {
        if (!track.IsFlac)
            return;

        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(7),
            Padding = new Thickness(6, 3, 6, 3),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(220, 8, 8, 10)),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "flac",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 238, 238, 242)),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 70
            }
        };
        AutomationProperties.SetName(badge, "Аудио в формате FLAC");
        cover.Children.Add(badge);
    }
}
