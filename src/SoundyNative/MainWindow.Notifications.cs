/*
 * Builds the notification panel of the main window in code. UpdateNotificationsUi sets the bell
 * dot from NotificationService.HasUnread, then clears the list and rebuilds one card per
 * notification. Cards are recreated on every call, so any view state that must survive a rebuild
 * lives in window fields: _editingNotificationId picks the one card shown as an editor, and
 * _expandedNotificationComments holds the ids whose comment threads are open. Button handlers
 * either change those fields and call UpdateNotificationsUi again, or pass the change to
 * NotificationService (pin, add comment, delete comment). Deleting a notification stores it in
 * PendingDeleteNotification and shows a confirmation pane. Creator-only controls depend on
 * AuthService.IsCreator, and posting comments depends on AuthService.IsSignedIn.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Controls;
using SoundyNative.ViewModels;
using SoundyNative.Services;
using SoundyNative.Models;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Automation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Storage.Pickers;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    // ----- Notifications UI -----

    private void UpdateNotificationsUi()
    {
        // The bell dot is updated first, behind its own null check, so it still shows the unread
        // state when the list elements are null and the method returns early below.
        var hasUnread = NotificationService.HasUnread;
        if (TopBarBellDot is not null)
            TopBarBellDot.Visibility = hasUnread ? Visibility.Visible : Visibility.Collapsed;

        // Re-render the in-panel list.
        if (NotificationsList is null || NotificationsEmpty is null)
            return;

        // Each call rebuilds the whole list from this collection and reuses nothing from the
        // previous render, so state that has to outlive a rebuild must be kept in fields such as
        // _editingNotificationId and _expandedNotificationComments.
        var items = NotificationService.Notifications;
        if (items.Count == 0)
        {
            // The list must be cleared on this path too; otherwise cards from the previous render
            // would stay under the empty-state message once the last notification is gone.
            NotificationsList.Children.Clear();
            NotificationsEmpty.Visibility = Visibility.Visible;
            return;
        }

        // From here on there is at least one notification, so the empty-state message is hidden
        // before the cards are rebuilt.
        NotificationsEmpty.Visibility = Visibility.Collapsed;
        NotificationsList.Children.Clear();

        // Read once per rebuild. isCreator gates the pin, edit and delete buttons, and together
        // with currentAuthorId it decides who may delete a comment; currentAuthorId is null when
        // AuthService.Current is null.
        var isCreator = AuthService.IsCreator;
        var currentAuthorId = AuthService.Current?.Id;

        // Each foreach iteration gets its own n, so every click handler created inside the loop
        // acts on its own notification rather than the last one in the list.
        foreach (var n in items)
        {
            // Unread state changes the border brightness here and adds the dot before the title in
            // read mode.
            var isUnread = NotificationService.IsUnread(n);

            // The border alpha is 72 for unread or pinned items and 24 otherwise, roughly 28%
            // versus 9% white, so those cards stand out with a brighter outline.
            var card = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 8, 8, 10)),
                BorderBrush = new SolidColorBrush(isUnread || n.Pinned
                    ? Windows.UI.Color.FromArgb(72, 255, 255, 255)
                    : Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 7)
            };

            // Only one card can be in edit mode at a time, because _editingNotificationId holds a
            // single id. That card shows the editor instead of its normal read-mode content.
            if (_editingNotificationId == n.Id)
            {
                // mode редактирования для создателя
                var editPanel = new StackPanel { Spacing = 8 };
                editPanel.Children.Add(new TextBlock
                {
                    Text = "Редактирование новости",
                    FontSize = 10.5,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    CharacterSpacing = 60,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 200, 208))
                });
                // The editor controls are assigned to window fields rather than locals, so they
                // stay reachable after this method returns, for example from SaveEdit_Click. Any
                // later rebuild that shows a card in edit mode replaces them with new instances.
                editTitleBox = new TextBox
                {
                    Text = n.Title,
                    PlaceholderText = "Заголовок новости",
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
                };
                editPanel.Children.Add(editTitleBox);

                // Pre-filled from n.Text, while the read-mode card further down displays
                // n.Message.
                editContentBox = new TextBox
                {
                    Text = n.Text,
                    PlaceholderText = "Текст новости...",
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 70,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    FontSize = 12.5,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
                };
                editPanel.Children.Add(editContentBox);

                // The grid has no column definitions, so the checkbox and the button row share one
                // cell. The button row's right alignment keeps it at the far edge, opposite the
                // checkbox.
                var chkRow = new Grid();
                editChkPin = new CheckBox
                {
                    Content = "Закрепить наверху",
                    IsChecked = n.Pinned,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 160, 160, 168)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                chkRow.Children.Add(editChkPin);

                var btnRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8
                };

                // Cancel is drawn transparent and grey so that Save stays the visually primary
                // action.
                var btnCancel = new Button
                {
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(10, 4, 10, 4),
                    CornerRadius = new CornerRadius(6),
                    Content = new TextBlock
                    {
                        Text = "Отмена",
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 147))
                    }
                };
                // Cancelling only clears the edit id and rebuilds. The typed text is dropped along
                // with the old text boxes, and nothing is sent to NotificationService.
                btnCancel.Click += delegate { _editingNotificationId = null; UpdateNotificationsUi(); };
                btnRow.Children.Add(btnCancel);

                btnSaveEdit = new Button
                {
                    Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(14, 5, 14, 5),
                    CornerRadius = new CornerRadius(6),
                    Content = new TextBlock
                    {
                        Text = "Сохранить",
                        FontSize = 12,
                        FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                        Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black)
                    }
                };
                // Attached as a method group, so the handler gets no per-card data from a closure.
                // The values entered are held by the edit fields assigned above.
                btnSaveEdit.Click += SaveEdit_Click;
                btnRow.Children.Add(btnSaveEdit);

                chkRow.Children.Add(btnRow);
                editPanel.Children.Add(chkRow);

                card.Child = editPanel;
            }
            else
            {
            // Read mode stacks four parts: the title and date row, the message, the action row,
            // and the comment thread when it is expanded.
            var block = new StackPanel { Spacing = 2 };

            // Row 1: title (left) + date (right, top-aligned)
            var row1 = new Grid();
            // The star column gives the title all remaining width so it can wrap. The auto column
            // sizes to the date text so the date is never squeezed.
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A 7x7 white square with corner radius 4 marks unread items; a radius a little over
            // half the side makes it draw as a circle.
            if (isUnread)
            {
                titleRow.Children.Add(new Border
                {
                    Width = 7, Height = 7,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // Pinned items get a filled pin icon before the title, in the same row as the unread
            // dot.
            if (n.Pinned)
            {
                titleRow.Children.Add(new SfIcon
                {
                    Symbol = SfSymbol.PinFill,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 199, 199, 204)),
                    Size = 13,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            var titleText = new TextBlock
            {
                Text = n.Title,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 14.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleRow.Children.Add(titleText);
            Grid.SetColumn(titleRow, 0);
            row1.Children.Add(titleRow);

            // FormattedDate is preferred, and TimeAgo is used only when FormattedDate is null or
            // empty.
            var timeText = new TextBlock
            {
                Text = string.IsNullOrEmpty(n.FormattedDate) ? n.TimeAgo : n.FormattedDate,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 147)),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 2, 0, 0)
            };
            Grid.SetColumn(timeText, 1);
            row1.Children.Add(timeText);

            block.Children.Add(row1);

            // Row 2: message
            var bodyText = new TextBlock
            {
                Text = n.Message,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 206, 206, 214)),
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 4, 0, 8)
            };
            block.Children.Add(bodyText);

            // Row 3: author chip | comments (left) ... [pin | edit | delete] (right)
            var row3 = new Grid();
            // The star column on the left holds the author chip and comments button; the auto
            // column on the right fits the creator buttons.
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The author chip appears only when AuthorName is non-empty. Its text joins RoleBadge
            // and AuthorName with a colon, so badge "Admin" and name "dj_wave" give "Admin:
            // dj_wave".
            if (!string.IsNullOrEmpty(n.AuthorName))
            {
                var chip = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 3, 7, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = n.RoleBadge + ": " + n.AuthorName,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 216, 216, 224)),
                        FontSize = 10,
                        FontWeight = Microsoft.UI.Text.FontWeights.Medium
                    }
                };
                leftRow.Children.Add(chip);
            }

            // Whether the thread is open is read from the field, so it survives rebuilds. It also
            // sets the button background: alpha 40 when open, 20 when closed.
            var isExpanded = _expandedNotificationComments.Contains(n.Id);
            var commentsBtn = new Button
            {
                Background = new SolidColorBrush(isExpanded
                    ? Windows.UI.Color.FromArgb(40, 255, 255, 255)
                    : Windows.UI.Color.FromArgb(20, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(32, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new SfIcon
                        {
                            Symbol = SfSymbol.Message,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 176, 176, 184)),
                            Size = 12,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = n.CommentCountText,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 208, 208, 216)),
                            FontSize = 11.5,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
            // Adds or removes this id in the expanded collection, then rebuilds the whole list so
            // the thread appears or disappears.
            commentsBtn.Click += delegate
            {
                if (_expandedNotificationComments.Contains(n.Id))
                    _expandedNotificationComments.Remove(n.Id);
                else
                    _expandedNotificationComments.Add(n.Id);
                UpdateNotificationsUi();
            };
            leftRow.Children.Add(commentsBtn);

            Grid.SetColumn(leftRow, 0);
            row3.Children.Add(leftRow);

            // Pin, edit and delete controls are built only for creators. For other users the right
            // column of row3 stays empty.
            if (isCreator)
            {
                var rightRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };

                {
                    var pinBtn = new Button
                    {
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(6, 4, 6, 4),
                        CornerRadius = new CornerRadius(5),
                        Content = new SfIcon
                        {
                            Symbol = n.Pinned ? SfSymbol.PinFill : SfSymbol.Pin,
                            Foreground = new SolidColorBrush(n.Pinned
                                ? Windows.UI.Color.FromArgb(255, 209, 209, 214)
                                : Windows.UI.Color.FromArgb(255, 142, 142, 150)),
                            Size = 13
                        }
                    };
                    // Sends the opposite of the current pin state. The task is discarded, so the
                    // click returns at once and this handler does not rebuild the list itself.
                    pinBtn.Click += delegate { _ = NotificationService.TogglePinAsync(n.Id, !n.Pinned); };
                    rightRow.Children.Add(pinBtn);
                }

                {
                    var editBtn = new Button
                    {
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(6, 4, 6, 4),
                        CornerRadius = new CornerRadius(5),
                        Content = new SfIcon
                        {
                            Symbol = SfSymbol.Pencil,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 150)),
                            Size = 13
                        }
                    };
                    editBtn.Click += delegate
                    {
                        // Entering edit mode on this card ends edit mode on any other card, since
                        // only one id is stored; the rebuild then draws the editor.
                        _editingNotificationId = n.Id;
                        UpdateNotificationsUi();
                    };
                    rightRow.Children.Add(editBtn);
                }

                {
                    var delBtn = new Button
                    {
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(6, 4, 6, 4),
                        CornerRadius = new CornerRadius(5),
                        Content = new SfIcon
                        {
                            Symbol = SfSymbol.Trash,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 150)),
                            Size = 13
                        }
                    };
                    delBtn.Click += delegate
                    {
                        // No delete call is made in this handler. It stores the item in
                        // PendingDeleteNotification, hides the other panels and shows the
                        // confirmation pane.
                        PendingDeleteNotification = n;
                        HideAllPanels();
                        _SetKeepInTrayForAlert(false);
                        panesGrid.Visibility = Visibility.Visible;
                        // Each confirmation button is reset to fully opaque and clickable, and any
                        // exception is ignored, so a failure on one does not stop the other button
                        // or the pane from being shown.
                        try { p_trash_del.Opacity = 1; p_trash_del.IsHitTestVisible = true; } catch { }
                        try { p_trash_cancel.Opacity = 1; p_trash_cancel.IsHitTestVisible = true; } catch { }
                        paneLocalResetConfirm.Visibility = Visibility.Visible;
                    };
                    rightRow.Children.Add(delBtn);
                }

                Grid.SetColumn(rightRow, 1);
                row3.Children.Add(rightRow);
            }

            block.Children.Add(row3);

            // The thread is built only for ids in the expanded collection, which keeps collapsed
            // cards small.
            if (isExpanded)
            {
                var commentsSection = new StackPanel
                {
                    Margin = new Thickness(0, 10, 0, 0),
                    Spacing = 7
                };

                // A 1px line at alpha 24 separates the thread from the action row above it.
                commentsSection.Children.Add(new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                    Margin = new Thickness(0, 0, 0, 4)
                });

                // A null Comments list is treated the same as an empty one, and both show the
                // placeholder message.
                if (n.Comments is null || n.Comments.Count == 0)
                {
                    commentsSection.Children.Add(new TextBlock
                    {
                        Text = "Пока нет комментариев. оставьте первый!",
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 107, 114)),
                        FontSize = 12,
                        Margin = new Thickness(2, 2, 0, 4)
                    });
                }
                else
                {
                    var commentsList = new StackPanel { Spacing = 6 };
                    foreach (var c in n.Comments)
                    {
                        // Creators may delete any comment; other users may delete only comments
                        // whose UserId equals their own id. A null or empty current id never
                        // matches, so signed-out users get no delete buttons. For example, current
                        // id "42" shows the button only on comments whose UserId is "42".
                        var canDelete = isCreator || (!string.IsNullOrEmpty(currentAuthorId) && c.UserId == currentAuthorId);

                        var commentRow = new Border
                        {
                            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(18, 255, 255, 255)),
                            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(9, 7, 9, 7)
                        };

                        var commentBlock = new StackPanel { Spacing = 3 };

                        var headerRow = new Grid();
                        // Same star/auto split as the card rows, so the delete icon sits at the
                        // right edge of each comment header.
                        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        var metaRow = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            VerticalAlignment = VerticalAlignment.Center
                        };

                        // Avatar initial
                        var avatarBorder = new Border
                        {
                            Width = 18,
                            Height = 18,
                            CornerRadius = new CornerRadius(9),
                            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 42, 42, 50)),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        // Takes the first character of Author and upper-cases it invariantly, so
                        // "dj_wave" gives "D". A null or empty Author falls back to "U".
                        var initial = string.IsNullOrEmpty(c.Author) ? "U" : c.Author.Substring(0, 1).ToUpperInvariant();
                        avatarBorder.Child = new TextBlock
                        {
                            Text = initial,
                            FontSize = 10,
                            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        metaRow.Children.Add(avatarBorder);

                        var authorText = new TextBlock
                        {
                            Text = c.Author,
                            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                            FontSize = 12,
                            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        metaRow.Children.Add(authorText);

                        // The role badge is added only when RoleBadge is non-empty. It is drawn in
                        // gold at a very small size next to the author name.
                        if (!string.IsNullOrEmpty(c.RoleBadge))
                        {
                            var roleBadge = new Border
                            {
                                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255)),
                                CornerRadius = new CornerRadius(4),
                                Padding = new Thickness(5, 1, 5, 1),
                                VerticalAlignment = VerticalAlignment.Center,
                                Child = new TextBlock
                                {
                                    Text = c.RoleBadge,
                                    FontSize = 8.5,
                                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 215, 0))
                                }
                            };
                            metaRow.Children.Add(roleBadge);
                        }

                        var commentTime = new TextBlock
                        {
                            Text = c.FormattedTime,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 126, 126, 134)),
                            FontSize = 10.5,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(2, 0, 0, 0)
                        };
                        metaRow.Children.Add(commentTime);

                        Grid.SetColumn(metaRow, 0);
                        headerRow.Children.Add(metaRow);

                        if (canDelete)
                        {
                            var delCommentBtn = new Button
                            {
                                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                                BorderThickness = new Thickness(0),
                                Padding = new Thickness(4, 2, 4, 2),
                                CornerRadius = new CornerRadius(4),
                                VerticalAlignment = VerticalAlignment.Center,
                                Content = new SfIcon
                                {
                                    Symbol = SfSymbol.Trash,
                                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 126, 126, 134)),
                                    Size = 10
                                }
                            };
                            // The handler is async so the list can be rebuilt after the service
                            // call finishes, not before.
                            delCommentBtn.Click += async delegate
                            {
                                // The comment is removed from the local list before the service
                                // call, and the list is rebuilt after the await. The conditional
                                // call skips the removal when n.Comments is null.
                                n.Comments?.Remove(c);
                                await NotificationService.DeleteCommentAsync(n.Id, c.Id);
                                UpdateNotificationsUi();
                            };
                            Grid.SetColumn(delCommentBtn, 1);
                            headerRow.Children.Add(delCommentBtn);
                        }

                        commentBlock.Children.Add(headerRow);

                        // The left margin of 24 equals the 18px avatar plus the 6px row spacing,
                        // so the comment text lines up under the author name.
                        var commentText = new TextBlock
                        {
                            Text = c.Text,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 226, 232)),
                            FontSize = 12.5,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(24, 2, 0, 2)
                        };
                        commentBlock.Children.Add(commentText);

                        commentRow.Child = commentBlock;
                        commentsList.Children.Add(commentRow);
                    }
                    commentsSection.Children.Add(commentsList);
                }

                // composer
                var commentInputRow = new Grid
                {
                    Margin = new Thickness(0, 4, 0, 0)
                };
                commentInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                commentInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Signed-out users see a disabled box with a sign-in hint. The send button below
                // uses the same IsSignedIn check for its enabled state and colors.
                var txtComment = new TextBox
                {
                    PlaceholderText = AuthService.IsSignedIn ? "Написать комментарий..." : "Войдите в аккаунт для комментирования",
                    IsEnabled = AuthService.IsSignedIn,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    Padding = new Thickness(9, 6, 9, 6)
                };
                Grid.SetColumn(txtComment, 0);
                commentInputRow.Children.Add(txtComment);

                // Signed-in users get a white button with a black icon; otherwise the button is a
                // faint translucent fill with a grey icon and is disabled.
                var btnSend = new Button
                {
                    Background = new SolidColorBrush(AuthService.IsSignedIn
                        ? Microsoft.UI.Colors.White
                        : Windows.UI.Color.FromArgb(37, 255, 255, 255)),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(10, 6, 10, 6),
                    CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(6, 0, 0, 0),
                    IsEnabled = AuthService.IsSignedIn,
                    Content = new SfIcon
                    {
                        Symbol = SfSymbol.Paperplane,
                        Foreground = new SolidColorBrush(AuthService.IsSignedIn
                            ? Microsoft.UI.Colors.Black
                            : Windows.UI.Color.FromArgb(255, 102, 102, 110)),
                        Size = 12
                    }
                };
                // Trims the text and sends only if something remains: "  hi  " posts "hi", while
                // whitespace alone posts nothing. The call is not awaited and the box is cleared
                // right away, so this handler does not rebuild the list.
                btnSend.Click += delegate
                {
                    var txt = txtComment?.Text.Trim();
                    if (!string.IsNullOrEmpty(txt))
                    {
                        _ = NotificationService.AddCommentAsync(n.Id, txt);
                        if (txtComment != null) txtComment.Text = "";
                    }
                };

                // enter-to-submit
                txtComment.KeyDown += (send, e) =>
                {
                    // Enter takes the same path as the send button. e.Handled is set only when a
                    // comment was actually sent, so Enter on empty text is left to the TextBox.
                    if (e.Key == Windows.System.VirtualKey.Enter)
                    {
                        var txt = txtComment?.Text.Trim();
                        if (!string.IsNullOrEmpty(txt))
                        {
                            _ = NotificationService.AddCommentAsync(n.Id, txt);
                            if (txtComment != null) txtComment.Text = "";
                            e.Handled = true;
                        }
                    }
                };

                Grid.SetColumn(btnSend, 1);
                commentInputRow.Children.Add(btnSend);

                commentsSection.Children.Add(commentInputRow);

                block.Children.Add(commentsSection);
            }

                // The card's content is either the editor or this read-mode block, never both.
                card.Child = block;
            }
            // Cards are appended in the order of NotificationService.Notifications.
            NotificationsList.Children.Add(card);
        }
    }
}
