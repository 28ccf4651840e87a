/*
 * Builds the clickable cards shown in the category grid and runs the creator console overlay,
 * which lists user accounts with a search filter and keeps one account selected.
 * OpenCreatorConsole loads the accounts from AuthService, chooses which account to select, fills
 * the list and then shows the overlay. The loaded list is kept in _allAdminAccounts and the
 * selection in _adminSelectedUser. Both fields are shared with the AdminUsersChanged handler and
 * the list buttons, and each of these rebuilds the whole list whenever the selection moves.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI.Core;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using SoundyNative.Controls;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml.Media.Animation;

namespace SoundyNative
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Tag keeps the Artist object on the button. Clicking closes the category grid view before
        /// opening the artist card by name.
        /// </summary>
        private UIElement CreateCategoryArtistCard(Artist art)
        {
            var btn = new Button
            {
                Width = 170,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 18, 18, 22)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 34, 34, 40)),
                BorderThickness = new Thickness(1),
                Tag = art
            };
            btn.Click += (s, e) =>
            {
                CloseCategoryGridView_Click(this, new RoutedEventArgs());
                ShowArtistCard(art.Name);
            };
            var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            // A corner radius of 65 is half of the 130 size, which makes the avatar a circle. A
            // faint translucent ring is drawn around it.
            var cover = new Border { Width = 130, Height = 130, CornerRadius = new CornerRadius(65), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1.5), Child = Services.CoverCacheService.NewCover(art.AvatarUrl, 240, Stretch.UniformToFill, true) };
            var name = new TextBlock { Text = art.Name, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
            var meta = new TextBlock { Text = "Исполнитель", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 145)), FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(cover);
            stack.Children.Add(name);
            stack.Children.Add(meta);
            btn.Content = stack;
            return btn;
        }

        /// <summary>
        /// Clicking hands the track to the view model's PlayOrToggleTrack. The same track also gets
        /// a context menu attached to the whole button.
        /// </summary>
        private UIElement CreateCategoryTrackCard(Track trk)
        {
            var btn = new Button
            {
                Width = 220,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 18, 18, 22)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 34, 34, 40)),
                BorderThickness = new Thickness(1),
                Tag = trk
            };
            btn.Click += (s, e) => _vm.PlayOrToggleTrack(trk);
            var stack = new StackPanel { Spacing = 8 };
            var cover = new Border { Width = 200, Height = 200, CornerRadius = new CornerRadius(10), Child = Services.CoverCacheService.NewCover(trk.CoverUrl, 240, Stretch.UniformToFill, true) };
            var title = new TextBlock { Text = trk.Title, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
            var artist = new TextBlock { Text = trk.Artist, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 145)), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            // Only the artist line is marked for ArtistNavigation; the title and cover are not.
            Controls.ArtistNavigation.SetIsEnabled(artist, true);
            stack.Children.Add(cover);
            stack.Children.Add(title);
            stack.Children.Add(artist);
            btn.Content = stack;
            Services.TrackContextMenuService.Attach(btn, trk);
            return btn;
        }

        public void OpenCreatorConsole()
        {
            // The _adminListHooked flag means the AdminUsersChanged handler is attached once per
            // window, however often the console is opened. Without it, each open would add another
            // handler, and a single change would rebuild the list once per handler.
            if (!_adminListHooked)
            {
                _adminListHooked = true;
                SoundyNative.Services.AuthService.AdminUsersChanged += () =>
                {
                    // Changes that arrive while the console is hidden are ignored, because the
                    // next OpenCreatorConsole reloads everything anyway.
                    if (CreatorConsoleOverlay.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                        return;
                    // Keep selection coherent if the user still exists.
                    _adminSelectedUser = _allAdminAccounts.FirstOrDefault(a => a.Email == _adminSelectedUser?.Email)
                        ?? _allAdminAccounts.FirstOrDefault();
                    PopulateAdminAccountsList(AdminUserSearchBox.Text);
                    RefreshSelectedAdminUser();
                };
            }

            // The selection is chosen in a fixed order: first the previously selected email if
            // that account still exists, then the signed-in account, then the first account, and
            // finally null if the list is empty. For example, if the earlier pick was deleted and
            // the current user is in the list, the current user gets selected.
            _allAdminAccounts = SoundyNative.Services.AuthService.GetAllAccounts();
            _adminSelectedUser = _allAdminAccounts.FirstOrDefault(a => a.Email == _adminSelectedUser?.Email)
                ?? _allAdminAccounts.FirstOrDefault(a => a.Email == SoundyNative.Services.AuthService.Current?.Email)
                ?? _allAdminAccounts.FirstOrDefault();

            // The crown icon is loaded only once. If Badges.Icon returns something that is not an
            // Image, Source stays null and the load is tried again on the next open.
            if (ConsoleHeaderCrown.Source is null)
                ConsoleHeaderCrown.Source = (Controls.Badges.Icon("CREATOR", 22) as Image)?.Source;

            // Opening always fills the list with an empty filter, whatever text is in the search
            // box. The change handler and the row clicks use AdminUserSearchBox.Text instead.
            PopulateAdminAccountsList("");
            RefreshSelectedAdminUser();

            // The overlay is made visible only after the list and the selected-user panel are
            // filled.
            CreatorConsoleOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        public void CloseCreatorConsole_Click(object sender, RoutedEventArgs e) => CreatorConsoleOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        /// <summary>
        /// Reopening goes through OpenCreatorConsole so that the accounts are reloaded each time;
        /// hiding only collapses the overlay.
        /// </summary>
        public void ToggleCreatorConsole()
        {
            if (CreatorConsoleOverlay.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                CreatorConsoleOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            else
                OpenCreatorConsole();
        }

        /// <summary>
        /// Every call clears all rows and rebuilds them. A blank or whitespace filter shows every
        /// account. Otherwise an account is kept when its display name or email contains the
        /// filter, ignoring case.
        /// </summary>
        private void PopulateAdminAccountsList(string filter)
        {
            AdminAccountsListContainer.Children.Clear();
            var filtered = string.IsNullOrWhiteSpace(filter)
                ? _allAdminAccounts
                : _allAdminAccounts.Where(a =>
                    a.DisplayName.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                    a.Email.Contains(filter, System.StringComparison.OrdinalIgnoreCase)).ToList();

            // The count is taken from all accounts, not from the filtered ones. So with 5 accounts
            // and a filter that matches 2, the counter still shows 5.
            AdminAccountsCount.Text = $"{_allAdminAccounts.Count} {RuPlural(_allAdminAccounts.Count, "аккаунт", "аккаунта", "аккаунтов")}";

            foreach (var acc in filtered)
            {
                // The highlight compares object references. It works because both the open path
                // and the change handler assign _adminSelectedUser from the objects in
                // _allAdminAccounts.
                var isSelected = ReferenceEquals(acc, _adminSelectedUser);
                var content = new Grid { ColumnSpacing = 12 };
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.Children.Add(AdminAvatar(acc, 36));

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
                var nameRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                // If the display name is blank, the email is shown instead. MaxWidth 170 cuts long
                // names with an ellipsis so there is room for the badges beside them.
                nameRow.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Email : acc.DisplayName,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 170
                });
                nameRow.Children.Add(Controls.Badges.Row(acc.Badges, 14, 4));
                info.Children.Add(nameRow);
                // A banned account shows a red "Заблокирован" label in place of its role.
                info.Children.Add(new TextBlock
                {
                    Text = acc.IsBanned ? "Заблокирован" : acc.Role,
                    Foreground = new SolidColorBrush(acc.IsBanned
                        ? Windows.UI.Color.FromArgb(255, 255, 107, 107)
                        : Windows.UI.Color.FromArgb(128, 255, 255, 255)),
                    FontSize = 12
                });
                Grid.SetColumn(info, 1);
                content.Children.Add(info);
                var btn = new Button
                {
                    Content = content,
                    Tag = acc,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = new SolidColorBrush(isSelected
                        ? Windows.UI.Color.FromArgb(31, 255, 255, 255)
                        : Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(10, 8, 10, 8)
                };
                // The account is read back from the button's Tag. The whole list is then rebuilt
                // with the current search text so the highlight moves, and the detail panel is
                // refreshed.
                btn.Click += (s, e) =>
                {
                    if (s is Button b && b.Tag is UserAccount a)
                    {
                        _adminSelectedUser = a;
                        PopulateAdminAccountsList(AdminUserSearchBox.Text);
                        RefreshSelectedAdminUser();
                    }
                };
                AdminAccountsListContainer.Children.Add(btn);
            }
        }

        /// <summary>
        /// A circular avatar: the initial is drawn first, and an image is layered on top when a URL
        /// is set. Grid draws its children in order, so the image covers the letter. For example,
        /// size 36 gives a corner radius of 18, a font size of 14.4 and an image decoded at 72 px
        /// wide.
        /// </summary>
        private static FrameworkElement AdminAvatar(UserAccount acc, double size)
        {
            var letter = string.IsNullOrWhiteSpace(acc.DisplayName) ? acc.Email : acc.DisplayName;
            var grid = new Grid
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(31, 255, 255, 255))
            };
            // Takes the first UTF-16 character of the name or email in upper case. If the text is
            // empty, it shows "?" instead.
            grid.Children.Add(new TextBlock
            {
                Text = letter.Length > 0 ? letter.Substring(0, 1).ToUpperInvariant() : "?",
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = size * 0.4,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            // A URL string that is not an absolute URI makes the System.Uri constructor throw
            // here. Only strings that are null or whitespace are skipped.
            if (!string.IsNullOrWhiteSpace(acc.AvatarUrl))
            {
                grid.Children.Add(new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Source = new BitmapImage(new System.Uri(acc.AvatarUrl))
                    { DecodePixelWidth = (int)(size * 2) }
                });
            }
            return grid;
        }
    }
}
