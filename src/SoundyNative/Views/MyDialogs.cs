/*
 * Builds a dark-themed ContentDialog whose content is a vertical stack: a size-20 semibold title,
 * a wrapped grey subtitle, then any elements the caller adds. The primary button is the default,
 * and a cancel button closes the dialog. It also holds a shared community link constant.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SoundyNative.Views;

/// <summary>Оформленные диалоги приложения: заголовок, подзаголовок и содержимое.</summary>
public static class MyDialogs
{
    public sealed class PremiumContent : StackPanel
    {
        public PremiumContent(string title, string subtitle)
        {
            Spacing = 6;
            Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            Children.Add(new TextBlock
            {
                Text = subtitle,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 147)),
            });
        }

        /// <summary>
        /// Appends below the subtitle, in the order of calls.
        /// </summary>
        public void Add(UIElement element) => Children.Add(element);
    }

    /// <summary>
    /// The XamlRoot must come from the hosting window, or the dialog has nowhere to show.
    /// </summary>
    public static ContentDialog CreatePremiumDialog(XamlRoot xamlRoot, PremiumContent content, string primaryText) => new()
    {
        XamlRoot = xamlRoot,
        Content = content,
        PrimaryButtonText = primaryText,
        CloseButtonText = "Отмена",
        DefaultButton = ContentDialogButton.Primary,
        RequestedTheme = ElementTheme.Dark,
    };
}

public static class ServicesPage
{
    public const string SoundyCommunityUrl = "https://music-app.example/community";
}
