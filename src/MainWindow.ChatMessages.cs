/*
 * Builds the chat message visuals for the main window in code rather than XAML.
 * CreateMessageBubble turns one ChatMessage into either a right-aligned bubble for the user's own
 * messages or a left-aligned row with an avatar, a name, an optional role badge and a bubble.
 * Either kind embeds a CreateChatTrackCard card when a track is attached and shows a
 * FormatChatTime stamp. UpdateGlobalChatUi and UpdateDmThreadUi throw away and rebuild their whole
 * panel from ChatService data on each call, then scroll to the end. The DM refresh only acts when
 * its peer matches the _activeDmPeerId field.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using System;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.UI.Text;
using Microsoft.UI;

namespace SoundyNative
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Returns a fresh element tree for every call, so callers can clear a panel and re-add
        /// bubbles without reusing old elements. isDm only changes whether the avatar and name can
        /// open a profile. Own messages skip the avatar, name and role, and put the time under the
        /// bubble instead of beside the name.
        /// </summary>
        private UIElement CreateMessageBubble(ChatMessage m, bool isDm)
        {
            var bubbleRow = new Grid { Margin = new Thickness(0, 2, 0, 4) };

            if (m.IsFromMe)
            {
                bubbleRow.HorizontalAlignment = HorizontalAlignment.Right;
                // Caps the width so long text wraps inside the bubble instead of stretching across
                // the panel. Incoming rows get a slightly larger cap, 430, to leave room for the
                // avatar column.
                bubbleRow.MaxWidth = 410;

                var outerStack = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Right };
                var bubbleBorder = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 36, 36, 40)), // #242428
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 56, 56, 62)), // #38383E
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(18, 18, 5, 18),
                    Padding = new Thickness(15, 10, 15, 10)
                };

                var content = new StackPanel { Spacing = 4 };
                // Text and track are each optional, so a message with only a track yields a bubble
                // holding just the card. A message with neither yields an empty padded bubble.
                if (!string.IsNullOrWhiteSpace(m.Text))
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = m.Text,
                        Foreground = new SolidColorBrush(Colors.White),
                        FontSize = 14,
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                if (m.Track != null)
                {
                    content.Children.Add(CreateChatTrackCard(m.Track));
                }

                bubbleBorder.Child = content;
                outerStack.Children.Add(bubbleBorder);

                var timeTb = new TextBlock
                {
                    Text = FormatChatTime(m.Timestamp),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 126, 126, 134)), // #7E7E86
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                outerStack.Children.Add(timeTb);

                bubbleRow.Children.Add(outerStack);
            }
            else
            {
                bubbleRow.HorizontalAlignment = HorizontalAlignment.Left;
                bubbleRow.MaxWidth = 430;

                // Column 0 sizes to the 32 px avatar plus its 10 px margin. Column 1 takes the
                // rest for the name row and the bubble.
                var guildGrid = new Grid();
                guildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                guildGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var avatarBorder = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(18),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                var avatarGrid = new Grid();
                var letterTb = new TextBlock
                {
                    Text = string.IsNullOrEmpty(m.User?.Name) ? "?" : m.User!.Name!.Substring(0, 1).ToUpper(),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                avatarGrid.Children.Add(letterTb);

                // The image is added after the letter in the same Grid cell, so once it loads it
                // draws over the letter. A malformed URL makes the Uri constructor throw, the
                // catch swallows it, and only the letter is shown.
                if (!string.IsNullOrEmpty(m.User?.AvatarUrl))
                {
                    try
                    {
                        var img = new Image
                        {
                            Source = new BitmapImage(new Uri(m.User.AvatarUrl!)),
                            Stretch = Stretch.UniformToFill
                        };
                        avatarGrid.Children.Add(img);
                    }
                    catch { }
                }
                avatarBorder.Child = avatarGrid;

                // A profile is offered only in the global chat, only for senders with an id, and
                // never for the signed-in user. When AuthService.Current is null, any non-empty id
                // counts as someone else and the handler is attached.
                if (!isDm && m.User != null && !string.IsNullOrEmpty(m.User.Id))
                {
                    if (m.User.Id != AuthService.Current?.Id)
                        avatarBorder.Tapped += (s, e) => ShowChatUserProfileAsync(m.User);
                }

                Grid.SetColumn(avatarBorder, 0);
                guildGrid.Children.Add(avatarBorder);

                var rightStack = new StackPanel { Spacing = 3 };
                var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };

                // The same literal serves as the fallback display name and, below, as the role
                // value that hides the badge.
                var nameBtn = new HyperlinkButton
                {
                    Content = m.User?.Name ?? "Пользователь",
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 224, 232)), // #E0E0E8
                    FontSize = 12.5,
                    FontWeight = FontWeights.Medium,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Mirrors the avatar condition so that tapping the avatar and clicking the name
                // behave the same way.
                if (!isDm && m.User != null && !string.IsNullOrEmpty(m.User.Id))
                {
                    if (m.User.Id != AuthService.Current?.Id)
                        nameBtn.Click += (s, e) => ShowChatUserProfileAsync(m.User);
                }
                nameRow.Children.Add(nameBtn);

                // A badge appears only for a non-empty role other than the default literal. The
                // role is lowercased with the invariant culture, so "Admin" is shown as "admin".
                if (m.User != null && !string.IsNullOrEmpty(m.User.Role) && m.User.Role != "Пользователь")
                {
                    var roleBorder = new Border
                    {
                        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(32, 255, 255, 255)),
                        BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(53, 255, 255, 255)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(5, 1, 5, 1),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    roleBorder.Child = new TextBlock
                    {
                        Text = m.User.Role.ToLowerInvariant(),
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 234, 234, 240)), // #EAEAF0
                        FontSize = 9.5,
                        FontWeight = FontWeights.Medium
                    };
                    nameRow.Children.Add(roleBorder);
                }

                // For incoming messages the time sits inline after the name and badge, not under
                // the bubble.
                nameRow.Children.Add(new TextBlock
                {
                    Text = FormatChatTime(m.Timestamp),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 126, 126, 134)), // #7E7E86
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center
                });

                rightStack.Children.Add(nameRow);

                var bubbleBorder = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 13, 13, 15)), // #0D0D0F
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 36, 36, 40)), // #242428
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5, 18, 18, 18),
                    Padding = new Thickness(15, 10, 15, 10)
                };

                var content = new StackPanel { Spacing = 4 };
                if (!string.IsNullOrWhiteSpace(m.Text))
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = m.Text,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 235, 235, 240)), // #EBEBF0
                        FontSize = 14,
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                if (m.Track != null)
                {
                    content.Children.Add(CreateChatTrackCard(m.Track));
                }

                bubbleBorder.Child = content;
                rightStack.Children.Add(bubbleBorder);
                Grid.SetColumn(rightStack, 1);
                guildGrid.Children.Add(rightStack);

                bubbleRow.Children.Add(guildGrid);
            }

            return bubbleRow;
        }

        /// <summary>
        /// Builds a compact, tappable row with cover art, title, artist and a play glyph. Tapping
        /// it starts playback through the view model and confirms with a toast.
        /// </summary>
        private FrameworkElement CreateChatTrackCard(ChatTrack t)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(37, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 4, 0, 0)
            };

            var rowGrid = new Grid();
            // A fixed 34 px cover column, a star column for the text so its trimming ellipsis can
            // take effect, and an auto column for the play icon.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var imgBorder = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(32, 255, 255, 255)),
                Margin = new Thickness(0, 0, 8, 0)
            };

            // Cover URL present: try to load the image, and on a bad URI leave the tinted square
            // empty. No URL: show a music note glyph instead.
            if (!string.IsNullOrEmpty(t.Img))
            {
                try
                {
                    imgBorder.Child = new Image
                    {
                        Source = new BitmapImage(new Uri(t.Img)),
                        Stretch = Stretch.UniformToFill
                    };
                }
                catch { }
            }
            else
            {
                imgBorder.Child = new SfIcon
                {
                    Symbol = SfSymbol.MusicNote,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 208, 208, 216)),
                    Size = 14
                };
            }

            Grid.SetColumn(imgBorder, 0);
            rowGrid.Children.Add(imgBorder);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = t.Title,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var artistTb = new TextBlock
            {
                Text = t.Artist,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 158, 158, 168)), // #9E9EA8
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Opts the artist line into the ArtistNavigation attached behaviour. The title line
            // does not get it.
            ArtistNavigation.SetIsEnabled(artistTb, true);
            textStack.Children.Add(artistTb);

            Grid.SetColumn(textStack, 1);
            rowGrid.Children.Add(textStack);

            var playIcon = new SfIcon
            {
                Symbol = SfSymbol.Play,
                Foreground = new SolidColorBrush(Colors.White),
                Size = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(playIcon, 2);
            rowGrid.Children.Add(playIcon);

            card.Child = rowGrid;

            // The handler captures t, so it uses the track data as it was when the card was built.
            card.Tapped += (s, e) =>
            {
                // Only these four fields are copied from the chat track. Any other Track property
                // keeps its default when passed to PlayTrack.
                var track = new Track
                {
                    Id = t.Id,
                    Title = t.Title,
                    Artist = t.Artist,
                    CoverUrl = t.Img
                };
                _vm.PlayTrack(track);
                // The toast shows the title and artist joined by an em dash.
                ShowNotificationToast("Воспроизведение", $"{t.Title} — {t.Artist}");
            };

            return card;
        }

        /// <summary>
        /// Interprets the timestamp as Unix epoch milliseconds and formats it as 24-hour local
        /// time. For example, 0 is 1970-01-01 00:00 UTC, which shows as "03:00" on a UTC+3 machine.
        /// </summary>
        private static string FormatChatTime(long timestamp)
        {
            try
            {
                var d = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
                var local = d.ToLocalTime();
                return local.ToString("HH:mm");
            }
            catch { return ""; }
        }

        private void UpdateGlobalChatUi()
        {
            // The named panel may not exist yet if a chat update arrives before the window's
            // content is loaded. The method then does nothing.
            if (GlobalChatMessagesPanel == null) return;
            // Rebuilding everything keeps the panel in the same order as
            // ChatService.GlobalMessages without tracking which bubbles are new.
            GlobalChatMessagesPanel.Children.Clear();
            foreach (var m in ChatService.GlobalMessages)
            {
                GlobalChatMessagesPanel.Children.Add(CreateMessageBubble(m, isDm: false));
            }
            // The extra 500 aims the scroll past the end: ScrollableHeight still reflects the
            // layout before the new bubbles were measured, so scrolling only to the old value
            // could stop short of the newest message.
            GlobalChatScrollViewer?.ChangeView(null, GlobalChatScrollViewer.ScrollableHeight + 500, null, false);
        }

        private void UpdateDmThreadUi(string peerId)
        {
            // Updates for a peer other than the open thread are ignored, so a background DM never
            // replaces the visible conversation. A null panel also makes this a no-op.
            if (DmThreadMessagesPanel == null || _activeDmPeerId != peerId) return;
            DmThreadMessagesPanel.Children.Clear();
            // Reads only the locally cached messages for this peer, so the thread shows whatever
            // ChatService currently holds for it.
            var list = ChatService.GetCachedDmMessages(peerId);
            foreach (var m in list)
            {
                // isDm: true keeps the avatar and name in DM bubbles from opening a profile.
                DmThreadMessagesPanel.Children.Add(CreateMessageBubble(m, isDm: true));
            }
            DmThreadScrollViewer?.ChangeView(null, DmThreadScrollViewer.ScrollableHeight + 500, null, false);
        }
    }
}
