/*
 * Builds the direct-message conversation list, fills the DM chat header, shows a public profile
 * overlay, sends chat messages with an optional attached track, and runs the listen-together room
 * overlay. A conversation button calls StartDmWithUser, which stores _activeDmPeerId;
 * SendMessageFromInput later uses that id whenever the active chat tab is not "global". A track
 * attached with the attach button stays in _chatAttachedTrack until it is sent or removed.
 * Listen-together rooms are created or joined through ListenTogetherService. ActivateListenRoom
 * then resets the per-room sync fields and sets FollowListenRoom, so only non-hosts follow the
 * room's playback.
 */
using System;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using System.Globalization;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using SoundyNative.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using COLORREF = uint;
using HRESULT = int;
using Windows.Media;

namespace SoundyNative;

public sealed partial class MainWindow
{
    private void UpdateDmConversationsUi()
    {
        // Both panels are used below, so the method does nothing when either one is null.
        if (DmConversationsPanel == null || DmEmptyPanel == null) return;

        // The list is rebuilt from scratch on each call. Every keystroke in the search box
        // therefore discards and recreates all conversation buttons and their click handlers.
        DmConversationsPanel.Children.Clear();

        var list = ChatService.Conversations;

        // A null search box or null text gives an empty filter, and an empty filter keeps every
        // conversation.
        var filter = TxtDmSearchUser?.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(filter))
        {
            // This is a case-insensitive substring match on the peer name. A conversation with a
            // null peer is compared as "", so it is dropped whenever the filter is non-empty.
            list = list.Where(c => (c.Peer?.Name ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // The empty-state panel covers two cases: there are no conversations at all, or the filter
        // matched none of them.
        if (list.Count == 0)
        {
            DmEmptyPanel.Visibility = Visibility.Visible;
            return;
        }

        DmEmptyPanel.Visibility = Visibility.Collapsed;

        foreach (var conv in list)
        {
            var panel = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(18, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 4),
            };
            // The grid has three columns. The avatar and the trailing badge or time are sized to
            // their content, and the star column gives the name and preview the remaining width,
            // so long text is trimmed with an ellipsis.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var avatar = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255)),
                Margin = new Thickness(0, 0, 10, 0),
            };
            var peerName = conv.Peer?.Name ?? "";
            // The initial is the first character, upper-cased with the current culture. An empty
            // or missing name shows "?".
            var initial = !string.IsNullOrEmpty(peerName) ? peerName.Substring(0, 1).ToUpper() : "?";
            avatar.Child = new TextBlock
            {
                Text = initial,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(avatar, 0);
            grid.Children.Add(avatar);
            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textPanel.Children.Add(new TextBlock
            {
                Text = conv.Peer?.Name ?? "Пользователь",
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            });
            // The preview falls back in order: the message text, then "Трек: " plus the track
            // title when the last message carries only a track, then a no-messages label.
            textPanel.Children.Add(new TextBlock
            {
                Text = conv.LastMessage?.Text ?? (conv.LastMessage?.Track != null ? ("Трек: " + conv.LastMessage.Track.Title) : "Нет сообщений"),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 150)),
                FontSize = 11.5,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            // The third column shows either the unread count or the last message time, never both.
            // Unread wins, and a conversation with neither unread messages nor a last message
            // leaves the column empty.
            if (conv.UnreadCount > 0)
            {
                var unreadBadge = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 77, 79)),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                unreadBadge.Child = new TextBlock
                {
                    Text = conv.UnreadCount.ToString(),
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                };
                Grid.SetColumn(unreadBadge, 2);
                grid.Children.Add(unreadBadge);
            }
            else if (conv.LastMessage != null)
            {
                var timeText = new TextBlock
                {
                    Text = FormatChatTime(conv.LastMessage.Timestamp),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 110, 110, 118)),
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(timeText, 2);
                grid.Children.Add(timeText);
            }

            panel.Content = grid;
            // The peer is copied into a local so each lambda holds its own conversation's peer. A
            // conversation without a peer still gets a button, but clicking it does nothing.
            var peer = conv.Peer;
            if (peer != null)
            {
                panel.Click += (s, e) =>
                {
                    StartDmWithUser(peer.Id, peer.Name, peer.Role);
                };
            }

            DmConversationsPanel.Children.Add(panel);
        }
    }

    /// <summary>
    /// Stores the peer id that SendMessageFromInput uses to route DM sends and fills the chat
    /// header. It then switches to the DM tab, tells ChatService which peer is active, and starts
    /// loading history without awaiting it.
    /// </summary>
    private void StartDmWithUser(string userId, string userName, string userRole)
    {
        _activeDmPeerId = userId;
        _activeDmPeerName = userName;
        if (TxtDmPeerName != null) TxtDmPeerName.Text = userName;
        // A blank or whitespace name shows "?" instead of a first letter.
        if (TxtDmPeerInitial != null) TxtDmPeerInitial.Text = !string.IsNullOrWhiteSpace(userName) ? userName.Substring(0, 1).ToUpperInvariant() : "?";
        // The role is shown lower-cased after the online prefix. An empty role falls back to the
        // literal user label.
        if (TxtDmPeerRole != null) TxtDmPeerRole.Text = "В сети · " + (!string.IsNullOrEmpty(userRole) ? userRole.ToLowerInvariant() : "Пользователь");

        SwitchToDmChatTab();
        ChatService.SetActiveDmPeer(userId);
        _ = ChatService.FetchDmMessagesAsync(userId);
    }

    /// <summary>
    /// Blank ids are ignored. The drawer opens before the DM is started, and a null role becomes ""
    /// so the header shows the fallback label.
    /// </summary>
    public void OpenChatWithUser(string userId, string userName, string? userRole = null)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;
        OpenChatDrawer();
        StartDmWithUser(userId, userName, userRole ?? "");
    }

    /// <summary>
    /// Fills every profile field from the given user, then fades the overlay in. The user is kept
    /// in _publicProfileUser so the message button knows whom to open a chat with.
    /// </summary>
    public void OpenPublicProfile(PublicUser user)
    {
        if (user == null || PublicProfileOverlay == null) return;
        _publicProfileUser = user;

        PublicProfileName.Text = user.DisplayName;
        PublicProfileHandle.Text = "@" + user.Username;
        PublicProfileBio.Text = user.Bio ?? "";
        PublicProfileBio.Visibility = string.IsNullOrWhiteSpace(user.Bio) ? Visibility.Collapsed : Visibility.Visible;
        PublicProfileInitial.Text = string.IsNullOrWhiteSpace(user.DisplayName) ? "?" : user.DisplayName.Substring(0, 1).ToUpperInvariant();
        // Both images are cleared first so the previous profile's pictures never remain. The empty
        // catch means an invalid URL simply leaves the image blank.
        PublicProfileAvatar.Source = null;
        if (!string.IsNullOrWhiteSpace(user.AvatarUrl))
        {
            try { PublicProfileAvatar.Source = new BitmapImage(new Uri(user.AvatarUrl)) { DecodePixelWidth = 300 }; } catch { }
        }

        PublicProfileBannerImage.Source = null;
        if (!string.IsNullOrWhiteSpace(user.BannerUrl))
        {
            // The banner URL goes through AuthService.ResolveProfileBannerUrl before it becomes a
            // Uri, unlike the avatar URL, which is used as given.
            try { PublicProfileBannerImage.Source = new BitmapImage(new Uri(AuthService.ResolveProfileBannerUrl(user.BannerUrl!))) { DecodePixelWidth = 1400 }; } catch { }
        }

        // Each known frame name maps to a color and a stroke width. Null or unknown names get a
        // faint white 2-pixel outline.
        var (frameColor, frameWidth) = user.AvatarFrame switch
        {
            "silver" => (Windows.UI.Color.FromArgb(255, 204, 211, 222), 3.0),
            "violet" => (Windows.UI.Color.FromArgb(255, 178, 145, 255), 3.5),
            "gold" => (Windows.UI.Color.FromArgb(255, 242, 198, 112), 3.5),
            "soundy" => (Windows.UI.Color.FromArgb(255, 132, 190, 255), 3.5),
            _ => (Windows.UI.Color.FromArgb(48, 255, 255, 255), 2.0),
        };
        PublicProfileAvatarFrame.Stroke = new SolidColorBrush(frameColor);
        PublicProfileAvatarFrame.StrokeThickness = frameWidth;
        // Null or unknown presence is drawn as the green online dot. "invisible" looks the same as
        // "offline", so viewers cannot tell the two apart.
        PublicProfilePresenceDot.Fill = new SolidColorBrush(user.Presence switch
        {
            "idle" => Windows.UI.Color.FromArgb(255, 244, 190, 84),
            "dnd" => Windows.UI.Color.FromArgb(255, 239, 91, 91),
            "invisible" or "offline" => Windows.UI.Color.FromArgb(255, 116, 116, 124),
            _ => Windows.UI.Color.FromArgb(255, 120, 215, 160),
        });
        PublicProfilePresenceLabel.Text = user.Presence switch
        {
            "idle" => "Неактивен",
            "dnd" => "Не беспокоить",
            "offline" or "invisible" => "Не в сети",
            _ => "В сети",
        };
        PublicProfileStatusText.Text = user.StatusText ?? "";
        PublicProfileStatusText.Visibility = string.IsNullOrWhiteSpace(user.StatusText) ? Visibility.Collapsed : Visibility.Visible;
        PublicProfileStatusDivider.Visibility = string.IsNullOrWhiteSpace(user.StatusText) ? Visibility.Collapsed : Visibility.Visible;
        PublicProfileStatusRow.Visibility = Visibility.Visible;

        PublicProfileBadges.Children.Clear();
        PublicProfileBadges.Children.Add(Badges.Row(user.Badges, 16, 6));
        var createdLocal = user.CreatedAt.ToLocalTime();
        var ci = new CultureInfo("ru-RU");
        // Uses Russian genitive month names indexed from zero. For example, month 3 picks element
        // 2, the "of March" form, followed by the local year.
        PublicProfileSince.Text = $"в soundy с {ci.DateTimeFormat.MonthGenitiveNames[createdLocal.Month - 1]} {createdLocal.Year}";
        // The "N0" format with ru-RU groups thousands using that culture's separator and shows no
        // decimals.
        PublicProfilePlays.Text = user.TotalPlays.ToString("N0", ci);
        PublicProfileTracks.Text = user.UniqueTracks.ToString("N0", ci);
        var listened = TimeSpan.FromSeconds(user.ListenedSeconds);
        // For example, 5400 seconds gives TotalHours 1.5 and shows "1 ч 30 мин", while 1800
        // seconds shows "30 мин". Math.Max keeps a negative duration at 0 minutes.
        PublicProfileTime.Text = listened.TotalHours >= 1 ? $"{(int)listened.TotalHours} ч {listened.Minutes} мин" : $"{Math.Max(0, (int)listened.TotalMinutes)} мин";
        PublicProfileTopArtists.Text = user.TopArtists.Count > 0
            ? string.Join("  ·  ", user.TopArtists)
            : "Статистика появится после прослушиваний";
        // The message button is hidden on your own profile. When nobody is signed in, the compared
        // id is null, so the button stays visible for users with an id.
        PublicProfileMessageBtn.Visibility = user.Id == AuthService.Current?.Id ? Visibility.Collapsed : Visibility.Visible;

        PublicProfileOverlay.Visibility = Visibility.Visible;
        // Opacity is forced to 0 before animating so the fade always starts from transparent, even
        // when the overlay was already showing.
        PublicProfileOverlay.Opacity = 0;
        AnimateDouble(PublicProfileOverlay, "Opacity", 1, 220);
    }

    private void ClosePublicProfile()
    {
        // An overlay that is already hidden is skipped, so a repeated close does not start another
        // fade.
        if (PublicProfileOverlay == null || PublicProfileOverlay.Visibility != Visibility.Visible) return;
        var sb = new Storyboard();
        var hide = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(170) };
        Storyboard.SetTarget(hide, PublicProfileOverlay);
        Storyboard.SetTargetProperty(hide, nameof(PublicProfileOverlay.Opacity));
        sb.Children.Add(hide);
        // The overlay is collapsed only after the 170 ms fade completes; until then it stays
        // visible at falling opacity.
        sb.Completed += (_, _) => PublicProfileOverlay.Visibility = Visibility.Collapsed;
        sb.Begin();
    }

    private void ClosePublicProfile_Click(object sender, RoutedEventArgs e) => ClosePublicProfile();

    private void PublicProfileMessage_Click(object sender, RoutedEventArgs e)
    {
        // The user is read before the overlay closes. The message is opened with the display name
        // and no role, so the DM header shows the fallback role label.
        var target = _publicProfileUser;
        if (target == null) return;
        ClosePublicProfile();
        OpenChatWithUser(target.Id, target.DisplayName);
    }

    /// <summary>
    /// Ignores null users, users with blank ids and, when signed in, your own user. Otherwise it
    /// fetches the public profile and shows it, or shows a dialog if it cannot be shown.
    /// </summary>
    private async Task ShowChatUserProfileAsync(ChatUser? user)
    {
        if (user == null || string.IsNullOrWhiteSpace(user.Id)) return;
        var mine = AuthService.Current?.Id;
        if (mine != null && user.Id == mine) return;
        // The error element is discarded. Any failure, including success with a null profile,
        // leads to the same dialog.
        var (ok, _, profile) = await AuthService.GetPublicUserAsync(user.Id);
        if (ok && profile != null)
        {
            OpenPublicProfile(profile);
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "Профиль недоступен",
            Content = "Этот собеседник не открыл публичный профиль, поэтому мы не можем показать его статистику и баннер.",
            CloseButtonText = "Понятно",
            XamlRoot = Content.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
        };
        await dialog.ShowAsync();
    }

    private void TxtDmSearchUser_TextChanged(object sender, TextChangedEventArgs e) => UpdateDmConversationsUi();

    /// <summary>
    /// Snapshots the track playing at click time. Later playback changes do not alter the
    /// attachment until the button is pressed again.
    /// </summary>
    private void BtnChatAttachTrack_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.CurrentTrack == null)
        {
            ShowNotificationToast("Чат", "Сейчас ничего не воспроизводится");
            return;
        }
        _chatAttachedTrack = _vm.CurrentTrack;
        if (TxtAttachedTrackTitle != null) TxtAttachedTrackTitle.Text = _chatAttachedTrack.Title;
        if (TxtAttachedTrackArtist != null) TxtAttachedTrackArtist.Text = _chatAttachedTrack.Artist;
        if (ChatAttachedTrackChip != null) ChatAttachedTrackChip.Visibility = Visibility.Visible;
    }

    private void ChatRemoveTrack_Click(object sender, RoutedEventArgs e)
    {
        _chatAttachedTrack = null;
        if (ChatAttachedTrackChip != null) ChatAttachedTrackChip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Enter without Shift sends and marks the event handled so the box does not insert a line
    /// break. Shift+Enter passes through unchanged.
    /// </summary>
    private void TxtChatMessage_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            var shiftDown = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
                Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            if (!shiftDown)
            {
                e.Handled = true;
                SendMessageFromInput();
            }
        }
    }

    private void BtnChatSend_Click(object sender, RoutedEventArgs e) => SendMessageFromInput();

    /// <summary>
    /// Needs either non-blank text or an attached track, and a signed-in account. The input and the
    /// track chip are cleared before the await, so they are already empty when the send finishes; a
    /// failed send only shows a toast and does not restore them.
    /// </summary>
    private async void SendMessageFromInput()
    {
        if (TxtChatMessage == null) return;
        var text = TxtChatMessage.Text.Trim();
        var track = _chatAttachedTrack;
        if (string.IsNullOrWhiteSpace(text) && track == null) return;
        if (!AuthService.IsSignedIn)
        {
            ShowNotificationToast("Чат", "Для отправки сообщений войдите в аккаунт Soundy");
            return;
        }

        TxtChatMessage.Text = "";
        ChatRemoveTrack_Click(this, new RoutedEventArgs());

        // The "global" tab sends to the public chat, and any other tab sends to the active DM
        // peer. When no peer is set, no request is made.
        if (_chatActiveTab == "global")
        {
            var (ok, error, _) = await ChatService.SendGlobalMessageAsync(text, track);
            if (!ok) ShowNotificationToast("Ошибка чата", error ?? "Не удалось отправить сообщение");
        }
        else if (!string.IsNullOrEmpty(_activeDmPeerId))
        {
            var (ok, error, _) = await ChatService.SendDmMessageAsync(_activeDmPeerId, text, track);
            if (!ok) ShowNotificationToast("Ошибка чата", error ?? "Не удалось отправить сообщение");
        }
    }

    private void NavBack_Click(object sender, RoutedEventArgs e) => GoBack();
    private void NavForward_Click(object sender, RoutedEventArgs e) => GoForward();
    /// <summary>
    /// The new playlist is named from the current track title, which is null when nothing plays.
    /// The playing track is added to it, and the sidebar list is refreshed.
    /// </summary>
    private void CreatePlaylist_Click(object sender, RoutedEventArgs e)
    {
        var playlist = _vm.CreatePlaylistPersisted(_vm.CurrentTrack?.Title);
        if (_vm.CurrentTrack != null) _vm.AddTrackToPlaylist(playlist, _vm.CurrentTrack);
        UpdateUserPlaylists();
        ShowOnboardingTip("createpl", "Плейлист создан — он в медиатеке и в боковом меню");
    }

    /// <summary>
    /// The overlay opens with the no-room state. Signed-out users still see it, with a prompt to
    /// sign in written into the status line.
    /// </summary>
    private void ListenTogether_Click(object sender, RoutedEventArgs e)
    {
        // Show overlay
        ListenRoomOverlay.Visibility = Visibility.Visible;
        UpdateListenRoomPanel(null);
        if (!AuthService.IsSignedIn)
        {
            ListenRoomStatusText.Text = "Для совместного прослушивания войди в аккаунт soundy.";
        }
    }

    // ── Listen Together handlers ───────────────────────────────────

    private void ListenRoomClose_Click(object sender, RoutedEventArgs e)
    {
        ListenRoomOverlay.Visibility = Visibility.Collapsed;
    }

    private void ListenRoomBackdrop_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Only a tap whose original source is the backdrop itself closes the overlay. Taps on the
        // dialog content have another source and are ignored.
        if (ReferenceEquals(e.OriginalSource, sender))
            ListenRoomOverlay.Visibility = Visibility.Collapsed;
    }

    private async void ListenRoomCreate_Click(object sender, RoutedEventArgs e)
    {
        if (!AuthService.IsSignedIn)
        {
            ListenRoomStatusText.Text = "Сначала войди в аккаунт soundy.";
            return;
        }
        ListenRoomStatusText.Text = "Создаю комнату…";

        // A failed result or a missing room shows the service's error text, and the overlay stays
        // in its previous state.
        var result = await ListenTogetherService.CreateRoomAsync();
        if (!result.Ok || result.Room == null)
        {
            ListenRoomStatusText.Text = result.Error;
            return;
        }
        ActivateListenRoom(result.Room, true);
    }

    private async void ListenRoomJoin_Click(object sender, RoutedEventArgs e)
    {
        if (!AuthService.IsSignedIn)
        {
            ListenRoomStatusText.Text = "Сначала войди в аккаунт soundy.";
            return;
        }
        // The code is trimmed and upper-cased, so " ab12cd " becomes "AB12CD", and it must then be
        // exactly six characters long.
        var code = (ListenRoomCodeInput.Text ?? "").Trim().ToUpperInvariant();
        if (code.Length != 6)
        {
            ListenRoomStatusText.Text = "Введи шестизначный код комнаты.";
            return;
        }

        ListenRoomStatusText.Text = "Подключаюсь…";
        var result = await ListenTogetherService.JoinRoomAsync(code);
        if (!result.Ok || result.Room == null)
        {
            ListenRoomStatusText.Text = result.Error;
            return;
        }
        ListenRoomCodeInput.Text = "";
        // Joining still makes you host when the room's HostId equals the signed-in user's id, for
        // example when you rejoin a room you created.
        ActivateListenRoom(result.Room, result.Room.HostId == AuthService.Current?.Id);
    }

    /// <summary>
    /// Resets every per-room field so nothing from an earlier room carries over. The track key and
    /// queue signature become null, the track cache is emptied, and both timestamps become
    /// DateTime.MinValue, so any elapsed-time check against them treats them as long past.
    /// </summary>
    private void ActivateListenRoom(ListenTogetherService.ListenRoomState room, bool isHost)
    {
        _listenRoomCode = room.Code;
        _listenRoomIsHost = isHost;
        // FollowListenRoom is true exactly when this client is not the host.
        _vm.FollowListenRoom = !isHost;
        _listenRoomLastTrackKey = null;
        _listenRoomQueueSignature = null;
        _listenRoomTrackCache.Clear();
        _listenRoomLastPublishUtc = DateTime.MinValue;
        _listenRoomLastMemberRefreshUtc = DateTime.MinValue;
        ListenRoomOverlay.Visibility = Visibility.Visible;
        UpdateListenRoomPanel(room);
        ListenRoomStatusText.Text = isHost
            ? "Ты ведущий: все участники услышат твои треки, паузы и перемотки."
            : "Воспроизведение синхронизируется с ведущим.";
    }

    /// <summary>
    /// The leave request is sent only when a room code exists, and its result is not checked. The
    /// local session is cleared and the panel reset either way.
    /// </summary>
    private async void ListenRoomLeave_Click(object sender, RoutedEventArgs e)
    {
        var code = _listenRoomCode;
        if (!string.IsNullOrWhiteSpace(code))
            await ListenTogetherService.LeaveRoomAsync(code);
        ClearListenRoomSession();
        UpdateListenRoomPanel(null);
        ListenRoomStatusText.Text = "Ты покинул комнату.";
    }

    /// <summary>
    /// Puts the current room code on the clipboard as plain text. It does nothing when no room is
    /// active.
    /// </summary>
    private void ListenRoomCopy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_listenRoomCode)) return;
        var package = new DataPackage();
        package.SetText(_listenRoomCode);
        Clipboard.SetContent(package);
        ListenRoomStatusText.Text = "Код скопирован — отправь его друзьям.";
    }
}
