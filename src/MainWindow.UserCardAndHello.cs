/*
 * Builds a profile card dialog for a chat user and runs the start-up intro overlay. OpenUserCard
 * stacks a header, an avatar overlapping it, and name, badge, username and role text into one
 * Grid, then shows it in a ContentDialog whose primary button opens a chat unless the user is the
 * signed-in account. ShowHelloIntro covers the window with a WebView2, puts the main layout into a
 * hidden, shrunk, lowered start state, loads the intro HTML with the logo inlined, and starts app
 * loading. The entrance animation is started by a page message once loading is complete, by a
 * 15-second fallback timer, or at once when the intro file is absent or a step throws.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.Storage;
using Windows.UI;
using System.Text.Json;
using System.Text;
using System.IO;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Numerics;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.Controls;
#pragma warning disable CS0618 // ResourceDictionary indexer emits “obsolete” warnings for string keys.
#pragma warning disable CA1416 // Suppress Windows-only API analysis warnings
namespace SoundyNative;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns without showing anything for a null user. The card is a fixed 360x220 grid with a
    /// 92-pixel header row and an info row that takes the remaining height.
    /// </summary>
    private async Task OpenUserCard(ChatUser? user)
    {
        if (user == null) return;

        var card = new Grid { Width = 360, Height = 220 };
        card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(92) });
        card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header background with only the top corners rounded; with no row set it lands in row 0.
        card.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18, 18, 0, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(255, 54, 54, 60), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(255, 20, 20, 24), Offset = 1 }
                }
            }
        });

        // Info area with only the bottom corners rounded, so the two rows together form one
        // rounded card.
        var infoMask = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 15, 15, 18)),
            CornerRadius = new CornerRadius(0, 0, 18, 18)
        };
        Grid.SetRow(infoMask, 1);
        card.Children.Add(infoMask);

        // The 54-pixel top margin makes the 82-pixel circle span 54 to 136, so 38 pixels cross
        // from the 92-pixel header into the info row. The 5-pixel border uses the info background
        // colour.
        var avatar = new Border
        {
            Width = 82,
            Height = 82,
            CornerRadius = new CornerRadius(41),
            Background = new SolidColorBrush(Color.FromArgb(255, 45, 45, 50)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 15, 15, 18)),
            BorderThickness = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(22, 54, 0, 0)
        };
        // The initial is added first, so an avatar image added later to the same Grid is drawn
        // over it.
        var glyph = new Grid();
        glyph.Children.Add(new TextBlock
        {
            Text = user.Initial,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize = 26,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        if (!string.IsNullOrWhiteSpace(user.AvatarUrl))
        {
            // new Uri throws on a malformed AvatarUrl; the empty catch leaves only the initial in
            // that case. DecodePixelWidth 180 decodes at a bit over twice the 82-pixel display
            // width.
            try
            {
                glyph.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri(user.AvatarUrl)) { DecodePixelWidth = 180 },
                    Stretch = Stretch.UniformToFill
                });
            }
            catch { }
        }
        avatar.Child = glyph;
        card.Children.Add(avatar);

        // A top margin of 142 starts the text just below the avatar's bottom edge at 136.
        var panel = new StackPanel
        {
            Margin = new Thickness(22, 142, 22, 0),
            Spacing = 3
        };
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        titleRow.Children.Add(new TextBlock
        {
            Text = user.DisplayTitle,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium
        });
        titleRow.Children.Add(Badges.Row(user.Badges, size: 18, spacing: 5));
        panel.Children.Add(titleRow);

        if (!string.IsNullOrWhiteSpace(user.Username))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "@" + user.Username,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 145, 145, 152)),
                FontSize = 12.5
            });
        }
        // A null or whitespace role falls back to the Russian word for user; any other role is
        // lowercased with the invariant culture.
        panel.Children.Add(new TextBlock
        {
            Text = "Soundy · " + (string.IsNullOrWhiteSpace(user.Role) ? "Пользователь" : user.Role.ToLowerInvariant()),
            Foreground = new SolidColorBrush(Color.FromArgb(255, 105, 105, 112)),
            FontSize = 11.5
        });
        card.Children.Add(panel);

        // When nobody is signed in, AuthService.Current?.Id is null, so the comparison is against
        // null. Setting XamlRoot from the window content lets the dialog attach to this window.
        var dialog = new ContentDialog
        {
            Content = card,
            PrimaryButtonText = user.Id == AuthService.Current?.Id ? "Это вы" : "Написать",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The check is repeated because the primary button is also shown for one's own
            // profile, where it must only close the dialog.
            if (user.Id != AuthService.Current?.Id)
                OpenChatWithUser(user.Id, user.DisplayTitle, user.Role);
        }
    }

    /// <summary>
    /// Returns when the overlay is missing. As async void, callers cannot await it, and exceptions
    /// outside the try are not caught here.
    /// </summary>
    private async void ShowHelloIntro()
    {
        if (HelloIntroOverlay == null) return;

        HelloIntroOverlay.Visibility = Visibility.Visible;
        HelloIntroOverlay.Opacity = 1;
        // Clearing first keeps a single WebView2 in the overlay, and _introWebView is replaced
        // with the new one.
        HelloIntroOverlay.Children.Clear();
        _introWebView = new WebView2
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0)
        };
        HelloIntroOverlay.Children.Add(_introWebView);

        // Fallback on a pool thread: after 15 seconds it marshals to the UI thread, and if the
        // intro was neither dismissed nor already entering it marks loading complete and starts
        // the entrance with false.
        _ = Task.Run(async () =>
        {
            await Task.Delay(15000);
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!_helloDismissed && !_isEntering)
                {
                    _isLoadingComplete = true;
                    StartInterfaceEntranceAnimation(false);
                }
            });
        });

        // Start state for the main layout: invisible, scaled to 96% and shifted 18 pixels down.
        if (MainAppLayout != null)
        {
            MainAppLayout.Opacity = 0;
            if (MainAppScale != null)
            {
                MainAppScale.ScaleX = 0.96;
                MainAppScale.ScaleY = 0.96;
            }
            if (MainAppTrans != null)
            {
                MainAppTrans.Y = 18;
            }
        }

        try
        {
            // Looks for the page under Assets first, then in the app base directory.
            string introPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "intro.html");
            if (!File.Exists(introPath))
            {
                introPath = System.IO.Path.Combine(AppContext.BaseDirectory, "intro.html");
            }

            if (File.Exists(introPath))
            {
                string introContent = await File.ReadAllTextAsync(introPath);

                // The logo is embedded as a base64 data URI so the string-loaded page needs no
                // file paths; without the SVG the placeholder becomes an empty string.
                string svgPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "SoundyMusic.svg");
                if (File.Exists(svgPath))
                {
                    string svgContent = await File.ReadAllTextAsync(svgPath);
                    string svgDataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svgContent));
                    introContent = introContent.Replace("{{SOUNDY_LOGO_DATA}}", svgDataUri, StringComparison.Ordinal);
                }
                else
                {
                    introContent = introContent.Replace("{{SOUNDY_LOGO_DATA}}", "", StringComparison.Ordinal);
                }
                // CoreWebView2 stays null until this await completes, so settings and events are
                // set only afterwards.
                await _introWebView.EnsureCoreWebView2Async();
                if (_introWebView.CoreWebView2 != null)
                {
                    _introWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    _introWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    _introWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    _introWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                    // The message content is not read. A message arriving before
                    // _isLoadingComplete is set is dropped.
                    _introWebView.CoreWebView2.WebMessageReceived += (s, args) =>
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (_isLoadingComplete)
                            {
                                StartInterfaceEntranceAnimation(true);
                            }
                        });
                    };
                }
                // The handler is attached before navigation so messages sent during page load are
                // not missed.
                _introWebView.NavigateToString(introContent);

                // Loading runs without being awaited, alongside the intro page.
                _ = RunAppStartupLoadingAsync();
            }
            else
            {
                // Without an intro file the app enters straight away.
                StartInterfaceEntranceAnimation(true);
            }
        }
        catch (Exception)
        {
            // Any failure in reading files or starting WebView2 also starts the entrance, so the
            // main layout does not stay hidden.
            StartInterfaceEntranceAnimation(true);
        }
    }
}
