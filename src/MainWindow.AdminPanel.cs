/*
 * Drives the admin panel of the main window and a few window-level helpers.
 * RefreshSelectedAdminUser rebuilds the detail pane for `_adminSelectedUser`: header, role pills,
 * badge chips and ban controls. The buttons, the preset handlers and the slash-command terminal
 * all change accounts through AuthService, redraw with RefreshSelectedAdminUser, usually reload
 * the account list with the current search text, and log the result with AppendTerminalLog.
 * Terminal commands find users in the cached `_allAdminAccounts`. The public methods queue their
 * work on the window's DispatcherQueue, so callers on other threads can use them; that is also how
 * the toast, update banner and album view reach the UI.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using System;
using System.Linq;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{

    /// <summary>
    /// Rebuilds the whole detail pane from the selected account, so every action that changes an
    /// account calls it afterwards. It clears and repopulates each dynamic panel instead of
    /// patching it, so no stale pills or chips survive a redraw.
    /// </summary>
    private void RefreshSelectedAdminUser()
    {
        // Nothing is selected yet, so there is nothing to show and the pane keeps its current
        // contents.
        if (_adminSelectedUser == null) return;
        var u = _adminSelectedUser;
        // Falls back to the email when the display name is blank. The header, the avatar initial
        // and the log messages below all use this value.
        var name = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email : u.DisplayName;
        AdminSelectedUserName.Text = name;
        // Takes the first character, upper-cased, as the avatar placeholder, or "?" when the name
        // is empty.
        AdminSelectedInitial.Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
        // DecodePixelWidth makes the image decode at 128 pixels wide rather than at full size. A
        // blank URL clears the avatar so the initial shows instead.
        AdminSelectedAvatar.Source = string.IsNullOrWhiteSpace(u.AvatarUrl) ? null
            : new BitmapImage(new Uri(u.AvatarUrl)) { DecodePixelWidth = 128 };
        AdminSelectedBadges.Children.Clear();
        AdminSelectedBadges.Children.Add(Badges.Row(u.Badges, 20, 6));
        // MonthGenitiveNames is zero-based, so a creation month of 3 reads index 2. The genitive
        // form suits the "since <day> <month>" phrasing.
        var d = u.CreatedAt.ToLocalTime();
        AdminSelectedUserEmail.Text = $"{u.Email}  ·  с {d.Day} {RuCulture.DateTimeFormat.MonthGenitiveNames[d.Month - 1]} {d.Year}";

        // Role radio-pills
        AdminRoleSegment.Children.Clear();
        // Builds one pill per entry in AdminRoles, a pair of the preset key and its label. The
        // pill whose preset equals the user's current Role is drawn white with black text. The
        // others are transparent with 80%-alpha white text.
        foreach (var (preset, ru) in AdminRoles)
        {
            var selected = u.Role == preset;
            var pill = new Button
            {
                Content = new TextBlock { Text = ru, FontSize = 13, FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(selected ? Colors.Black : ColorHelper.FromArgb(204, 255, 255, 255)) },
                Background = new SolidColorBrush(selected ? Colors.White : Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 8, 16, 8)
            };
            // Overrides the hover brush only for the selected pill, so its white background turns
            // light grey on hover rather than switching to the default theme hover colour.
            if (selected)
                pill.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 232, 237));
            // The handler captures this account `u`, `preset` and `name`, so a click applies to
            // the account that was shown when the pill was built.
            pill.Click += (_, _) =>
            {
                // Clicking the role the user already has does nothing, which avoids a redundant
                // preset call and log line.
                if (u.Role == preset) return;
                AuthService.ApplyRolePreset(u.Email, preset);
                RefreshSelectedAdminUser();
                PopulateAdminAccountsList(AdminUserSearchBox.Text);
                AppendTerminalLog($"Роль «{preset}» назначена: {name}");
            };
            AdminRoleSegment.Children.Add(pill);
        }

        // Badge chips
        AdminBadgesChipsPanel.Children.Clear();
        // Each badge chip has one of three states. It is "granted" when the key is in
        // GrantedBadges. It is "role" when the key is only in Badges, and then the "Даётся ролью"
        // subtitle shows. It is "off" when the key is in neither, and then the icon is dimmed to
        // 35%. Only granted chips get the filled circle with a checkmark.
        foreach (var (key, _, title) in Badges.All)
        {
            // The `== true` comparison treats a null GrantedBadges or Badges collection as "not
            // contained" instead of throwing.
            var granted = u.GrantedBadges?.Contains(key) == true;
            var role = !granted && u.Badges?.Contains(key) == true;
            var off = !granted && !role;

            // Three columns: the auto-width icon, the title stack that takes the remaining width,
            // and the auto-width check circle on the right.
            var inner = new Grid { ColumnSpacing = 14 };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconEl = Badges.Icon(key, 22, false);
            // Badges.Icon may return null for a key, and then the chip just has no icon in column
            // 0.
            if (iconEl != null)
            {
                iconEl.Opacity = off ? 0.35 : 1;
                inner.Children.Add(iconEl);
            }

            var sv = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            sv.Children.Add(new TextBlock { Text = title, Foreground = new SolidColorBrush(Colors.White), FontSize = 14 });
            if (role) sv.Children.Add(new TextBlock { Text = "Даётся ролью", Foreground = new SolidColorBrush(ColorHelper.FromArgb(128, 255, 255, 255)), FontSize = 12 });
            Grid.SetColumn(sv, 1);
            inner.Children.Add(sv);

            // Check circle
            var circle = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(granted ? Colors.White : Colors.Transparent),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb((byte)(granted ? 0 : 64), 255, 255, 255)),
                BorderThickness = new Thickness(1.5),
                Child = granted ? new SfIcon
                {
                    Symbol = SfSymbol.Checkmark, Size = 11,
                    Foreground = new SolidColorBrush(Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                } : null
            };
            Grid.SetColumn(circle, 2);
            inner.Children.Add(circle);

            // Stretch alignment makes every chip fill the panel width, so the check circles line
            // up on the right.
            var chip = new Button
            {
                Content = inner,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 8, 12, 8)
            };
            // ToggleBadge flips the explicit grant. The log wording uses `granted` as captured at
            // render time: "Снят" (removed) when it was granted, "Выдан" (issued) otherwise.
            chip.Click += (_, _) =>
            {
                AuthService.ToggleBadge(u.Email, key);
                RefreshSelectedAdminUser();
                AppendTerminalLog($"{(granted ? "Снят" : "Выдан")} значок «{title}»: {name}");
            };
            AdminBadgesChipsPanel.Children.Add(chip);
        }

        // Ban controls
        AdminBanReasonBox.Text = u.BanReason ?? "";
        // The button label and colour follow the current state. Unbanned users see a red "block"
        // action, banned users a white "unblock" action.
        TxtAdminBanBtn.Text = u.IsBanned ? "Разблокировать" : "Заблокировать";
        TxtAdminBanBtn.Foreground = new SolidColorBrush(u.IsBanned ? Colors.White : ColorHelper.FromArgb(255, 255, 107, 107));
    }

    // ============================================================
    // Admin CLI / Terminal
    // ============================================================
    private void AdminTerminalToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the terminal panel. Focus moves to the input only when the panel opens, so the
        // user can type right away.
        var visible = AdminTerminalPanel.Visibility != Visibility.Visible;
        AdminTerminalPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible) AdminCliInput.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The four preset handlers follow the same sequence: apply the preset by email, redraw the
    /// detail pane, reload the filtered list, then log. The log line uses DisplayName, not the
    /// email fallback.
    /// </summary>
    private void PresetOwner_Click(object sender, RoutedEventArgs e)
    {
        if (_adminSelectedUser == null) return;
        AuthService.ApplyRolePreset(_adminSelectedUser.Email, "Владелец");
        RefreshSelectedAdminUser();
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
        AppendTerminalLog($"[ROLE] {_adminSelectedUser.DisplayName} назначен Владельцем (полные права).");
    }

    private void PresetAdmin_Click(object sender, RoutedEventArgs e)
    {
        if (_adminSelectedUser == null) return;
        AuthService.ApplyRolePreset(_adminSelectedUser.Email, "Администратор");
        RefreshSelectedAdminUser();
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
        AppendTerminalLog($"[ROLE] {_adminSelectedUser.DisplayName} назначен Администратором.");
    }

    private void PresetMod_Click(object sender, RoutedEventArgs e)
    {
        if (_adminSelectedUser == null) return;
        AuthService.ApplyRolePreset(_adminSelectedUser.Email, "Модератор");
        RefreshSelectedAdminUser();
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
        AppendTerminalLog($"[ROLE] {_adminSelectedUser.DisplayName} назначен Модератором.");
    }

    private void PresetUser_Click(object sender, RoutedEventArgs e)
    {
        if (_adminSelectedUser == null) return;
        AuthService.ApplyRolePreset(_adminSelectedUser.Email, "Пользователь");
        RefreshSelectedAdminUser();
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
        AppendTerminalLog($"[ROLE] {_adminSelectedUser.DisplayName} переведен в Пользователи.");
    }

    /// <summary>
    /// Flips the current ban state. The reason box text is passed in both directions, including on
    /// unban.
    /// </summary>
    private void AdminToggleBan_Click(object sender, RoutedEventArgs e)
    {
        if (_adminSelectedUser == null) return;
        var ban = !_adminSelectedUser.IsBanned;
        AuthService.SetBan(_adminSelectedUser.Email, ban, AdminBanReasonBox.Text);
        RefreshSelectedAdminUser();
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
        AppendTerminalLog(ban ? $"Заблокирован: {_adminSelectedUser.DisplayName}. Причина: {AdminBanReasonBox.Text}" : $"Разблокирован: {_adminSelectedUser.DisplayName}");
    }

    private void AdminUserSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
    }

    /// <summary>
    /// Acts only on Enter. The input is trimmed, whitespace-only input is ignored, and the box is
    /// cleared before the command runs so its output follows an empty prompt.
    /// </summary>
    private void AdminCliInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            var cmd = AdminCliInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(cmd)) return;
            
            AdminCliInput.Text = "";
            ExecuteCliCommand(cmd);
        }
    }
    
    /// <summary>
    /// Echoes the command, then splits it on spaces with empty entries dropped. So "/ban  bob
    /// spam" yields ["/ban","bob","spam"]. Each argument is a single token, so a display name
    /// containing spaces can only be addressed by its email.
    /// </summary>
    private void ExecuteCliCommand(string cmd)
    {
        AppendTerminalLog($"> {cmd}");
        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        
        // Lower-casing the verb makes "/HELP" and "/help" equivalent. Arguments keep their case
        // until each command normalises them.
        var action = parts[0].ToLowerInvariant();
        
        switch (action)
        {
            case "/help":
                AppendTerminalLog("Доступные команды:");
                AppendTerminalLog("  /grant <user> <badge>   - выдать значок (CREATOR, DEVELOPER, MODERATOR, VERIFIED)");
                AppendTerminalLog("  /revoke <user> <badge>  - снять значок");
                AppendTerminalLog("  /role <user> <preset>   - назначить роль (owner, admin, mod, user)");
                AppendTerminalLog("  /ban <user> [причина]   - заблокировать пользователя");
                AppendTerminalLog("  /unban <user>           - разблокировать пользователя");
                AppendTerminalLog("  /notify <заголовок> | <текст> - отправить объявление всем пользователям");
                AppendTerminalLog("  /users                  - список зарегистрированных пользователей");
                AppendTerminalLog("  /clear                  - очистить терминал");
                break;
                
            case "/notify":
                // "/notify" is exactly 7 characters, so a length of 7 or less means nothing
                // followed the command word.
                if (cmd.Length <= 7)
                {
                    AppendTerminalLog("Использование: /notify <заголовок> | <текст>");
                    AppendTerminalLog("Пример: /notify Обновление 2.7.1 | Добавлен встроенный глобальный чат и ЛС!");
                    return;
                }
                // Works from the raw command rather than `parts`, so the spacing inside the title
                // and text is kept.
                var argsText = cmd.Substring(7).Trim();
                if (!argsText.Contains('|'))
                {
                    AppendTerminalLog("Использование: /notify <заголовок> | <текст>");
                    AppendTerminalLog("Пример: /notify Обновление 2.7.1 | Добавлен встроенный глобальный чат и ЛС!");
                    return;
                }
                
                // Splits at the first '|' only, so later pipes stay in the body. For "/notify A |
                // B|C", argsText is "A | B|C", splitIdx is 2, the title is "A" and the text is
                // "B|C".
                var splitIdx = argsText.IndexOf('|');
                var nTitle = argsText.Substring(0, splitIdx).Trim();
                var nText = argsText.Substring(splitIdx + 1).Trim();
                
                AppendTerminalLog($"Отправка объявления «{nTitle}» всем пользователям...");
                // The broadcast runs on a thread-pool task so the UI is not blocked. The result is
                // posted back through DispatcherQueue because AppendTerminalLog touches UI
                // controls.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    var (ok, err) = await NotificationService.BroadcastNotificationAsync(nTitle, nText, false);
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (ok)
                        {
                            AppendTerminalLog($"[УСПЕХ] Объявление «{nTitle}» опубликовано!");
                        }
                        else
                        {
                            AppendTerminalLog($"[ОШИБКА] Не удалось отправить объявление: {err}");
                        }
                    });
                });
                break;

            case "/users":
                AppendTerminalLog("Аккаунты Soundy:");
                // Lists the cached accounts in their stored order, showing "нет" (none) when an
                // account has no badges and marking banned accounts.
                foreach (var acc in _allAdminAccounts)
                {
                    var badgesStr = acc.Badges != null && acc.Badges.Count > 0 ? string.Join(", ", acc.Badges) : "нет";
                    AppendTerminalLog($"  {acc.DisplayName} ({acc.Email}) · {acc.Role} · значки: {badgesStr}{(acc.IsBanned ? " · заблокирован" : "")}");
                }
                break;
                
            case "/clear":
                // Clears the output directly. Going through AppendTerminalLog would leave the
                // echoed "/clear" line behind.
                AdminTerminalOutput.Text = "";
                break;
                
            case "/grant":
                if (parts.Length < 3) { AppendTerminalLog("Использование: /grant <пользователь> <значок>"); return; }
                var userG = FindUserByNickOrEmail(parts[1]);
                if (userG == null) { AppendTerminalLog($"Ошибка: пользователь '{parts[1]}' не найден."); return; }
                // Badge keys are compared upper-case, so "verified" matches VERIFIED. A key not in
                // Badges.All is rejected before any change.
                var grantBadge = parts[2].ToUpperInvariant();
                if (!Badges.All.Any(x => x.key == grantBadge)) { AppendTerminalLog("Нет такого значка. Есть: CREATOR, DEVELOPER, MODERATOR, VERIFIED"); return; }
                // ToggleBadge flips the grant, so it is called only when the badge is not already
                // granted. A repeated /grant therefore leaves the badge in place.
                if (userG.GrantedBadges?.Contains(grantBadge) != true) AuthService.ToggleBadge(userG.Email, grantBadge);
                // Only the detail pane is redrawn here; the account list is not reloaded, unlike
                // the role and ban commands.
                RefreshSelectedAdminUser();
                AppendTerminalLog($"Значок «{Badges.Title(grantBadge)}» выдан: {userG.DisplayName}.");
                break;
                
            case "/revoke":
                if (parts.Length < 3) { AppendTerminalLog("Использование: /revoke <пользователь> <значок>"); return; }
                var userR = FindUserByNickOrEmail(parts[1]);
                if (userR == null) { AppendTerminalLog($"Ошибка: пользователь '{parts[1]}' не найден."); return; }
                // Toggles only when the badge is currently granted, so /revoke never grants a
                // badge. The log line is printed in either case.
                if (userR.GrantedBadges?.Contains(parts[2].ToUpperInvariant()) == true) AuthService.ToggleBadge(userR.Email, parts[2].ToUpperInvariant());
                RefreshSelectedAdminUser();
                AppendTerminalLog($"Значок {parts[2].ToUpperInvariant()} отозван у {userR.DisplayName}.");
                break;
                
            case "/role":
                if (parts.Length < 3) { AppendTerminalLog("Использование: /role <пользователь> <owner|admin|mod|user>"); return; }
                var userRo = FindUserByNickOrEmail(parts[1]);
                if (userRo == null) { AppendTerminalLog($"Ошибка: пользователь '{parts[1]}' не найден."); return; }
                // Maps English and Russian aliases, case-insensitively, to the four preset names.
                // Anything else yields null and prints the usage text.
                var rlower = parts[2].ToLowerInvariant();
                var preset = rlower == "owner" || rlower == "владелец" ? "Владелец" :
                             rlower == "admin" || rlower == "админ" || rlower == "администратор" ? "Администратор" :
                             rlower == "модер" || rlower == "mod" || rlower == "модератор" ? "Модератор" :
                             rlower == "user" || rlower == "пользователь" ? "Пользователь" : null;
                if (preset == null) { AppendTerminalLog("Использование: /role <пользователь> <owner|admin|mod|user>"); return; }
                AuthService.ApplyRolePreset(userRo.Email, preset);
                RefreshSelectedAdminUser();
                PopulateAdminAccountsList(AdminUserSearchBox.Text);
                AppendTerminalLog($"Роль {preset} назначена для {userRo.DisplayName}.");
                break;
                
            case "/ban":
                if (parts.Length < 2) { AppendTerminalLog("Использование: /ban <пользователь> [причина]"); return; }
                var userB = FindUserByNickOrEmail(parts[1]);
                if (userB == null) { AppendTerminalLog($"Ошибка: пользователь '{parts[1]}' не найден."); return; }
                // Everything after the user token is re-joined with single spaces as the reason.
                // With no reason given, a default community-rules reason is used.
                var reason = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "Нарушение правил сообщества";
                AuthService.SetBan(userB.Email, true, reason);
                RefreshSelectedAdminUser();
                PopulateAdminAccountsList(AdminUserSearchBox.Text);
                AppendTerminalLog($"Заблокирован: {userB.DisplayName}. Причина: {reason}");
                break;
                
            case "/unban":
                if (parts.Length < 2) { AppendTerminalLog("Использование: /unban <пользователь>"); return; }
                var userU = FindUserByNickOrEmail(parts[1]);
                if (userU == null) { AppendTerminalLog($"Ошибка: пользователь '{parts[1]}' не найден."); return; }
                // Unbanning passes an empty reason.
                AuthService.SetBan(userU.Email, false, "");
                RefreshSelectedAdminUser();
                PopulateAdminAccountsList(AdminUserSearchBox.Text);
                AppendTerminalLog($"Разблокирован: {userU.DisplayName}");
                break;
                
            default:
                AppendTerminalLog($"Неизвестная команда '{action}'. Введите /help для справки.");
                break;
        }
    }

    /// <summary>
    /// Matches the display name or the email with an ordinal, case-insensitive comparison. The
    /// first match in `_allAdminAccounts` wins, so when two display names are equal the earlier
    /// account is picked. Returns null when nothing matches.
    /// </summary>
    private UserAccount? FindUserByNickOrEmail(string query)
    {
        return _allAdminAccounts.FirstOrDefault(a => 
            string.Equals(a.DisplayName, query, StringComparison.OrdinalIgnoreCase) || 
            string.Equals(a.Email, query, StringComparison.OrdinalIgnoreCase));
    }

    private void AppendTerminalLog(string line)
    {
        // Avoids a leading newline on the first entry. The whole text is reassigned on each call.
        AdminTerminalOutput.Text = string.IsNullOrEmpty(AdminTerminalOutput.Text) ? line : AdminTerminalOutput.Text + "\n" + line;
        // Scroll to bottom
        AdminTerminalScrollViewer.ChangeView(null, AdminTerminalScrollViewer.ScrollableHeight + 100, null, false);
    }

    /// <summary>
    /// Marshals onto the UI thread. If the home page has not been created, the banner is silently
    /// skipped.
    /// </summary>
    public void ShowUpdateNotification(string version, string notes)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _homePage?.ShowUpdateBanner(version, notes);
        });
    }

    /// <summary>
    /// Runs on the UI thread. It bails out when the user's presence is "dnd", when notifications
    /// are turned off in settings, or when the toast element is missing.
    /// </summary>
    public void ShowNotificationToast(string title, string message)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (AuthService.Current?.Presence == "dnd") return;
            if (!SettingsService.Settings.NotificationsEnabled) return;
            if (ToastNotificationBadge == null) return;
            
            ToastTitle.Text = title ?? "";
            // The message line is hidden when it is blank or repeats the title, ignoring case, so
            // a toast never shows the same text twice.
            if (!string.IsNullOrWhiteSpace(message) && !string.Equals(message, title, StringComparison.OrdinalIgnoreCase))
            {
                ToastMessage.Text = message;
                ToastMessage.Visibility = Visibility.Visible;
            }
            else
            {
                ToastMessage.Visibility = Visibility.Collapsed;
            }
            
            // Resets the start state (invisible, shifted 24 px right) before animating, so a toast
            // that arrives while another is showing replays its entrance from scratch.
            ToastNotificationBadge.Opacity = 0;
            ToastNotificationBadge.Visibility = Visibility.Visible;
            ToastNotificationTranslate.X = 24;
            
            // Animate in
            AnimateDouble(ToastNotificationTranslate, "X", 0, 260);
            // Fades opacity from 0 to 1 over 220 ms while AnimateDouble slides X to 0 over 260 ms.
            var fadeIn = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            var opacityAnim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220)
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacityAnim, ToastNotificationBadge);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacityAnim, "Opacity");
            fadeIn.Children.Add(opacityAnim);
            fadeIn.Begin();
            
            // Schedule slide out and dismiss
            _toastDismissTimer?.Stop();
            // Stopping and replacing the previous timer restarts the 2.8-second countdown, so
            // rapid toasts stay up until 2.8 s after the last one.
            _toastDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.8) };
            _toastDismissTimer.Tick += (s, e) =>
            {
                // Stops the timer inside Tick so the dismissal runs once instead of every 2.8
                // seconds.
                _toastDismissTimer?.Stop();
                AnimateDouble(ToastNotificationTranslate, "X", 18, 220);
                
                var fadeOut = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
                // The fade-out starts from the current opacity rather than 1, so it does not jump
                // if the fade-in has not finished.
                var outAnim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                {
                    From = ToastNotificationBadge.Opacity,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(250)
                };
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(outAnim, ToastNotificationBadge);
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(outAnim, "Opacity");
                // The toast is collapsed only after the 250 ms fade ends, so it stays in the
                // layout while it slides to X 18 and fades out.
                fadeOut.Completed += (s2, e2) => ToastNotificationBadge.Visibility = Visibility.Collapsed;
                fadeOut.Children.Add(outAnim);
                fadeOut.Begin();
            };
            _toastDismissTimer.Start();
        });
    }

    public void OpenAlbumView(string album, string artist, string coverUrl)
    {
        // The async lambda runs on the UI thread, so it can build the playlist and navigate after
        // the awaited search without extra marshalling.
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (string.IsNullOrWhiteSpace(album)) return;
            
            // Searches by "artist album" in "all" mode. When there are no results, or the result
            // is null, nothing happens and the view does not change.
            var searchQuery = $"{artist} {album}";
            var results = await MusicApiService.SearchAsync(searchQuery, "all");
            
            if (results != null && results.Count > 0)
            {
                // Missing inputs are filled from the first search result. A blank artist becomes
                // results[0].Artist, and an empty cover URL becomes results[0].CoverUrl. All
                // results become the tracks.
                var playlist = new Playlist
                {
                    Title = album,
                    AlbumArtist = string.IsNullOrWhiteSpace(artist) ? results[0].Artist : artist!,
                    CoverUrl = !string.IsNullOrEmpty(coverUrl) ? coverUrl : results[0].CoverUrl,
                    Tracks = results
                };
                _vm.SelectedPlaylist = playlist;
                NavigateTo("Playlist");
            }
        });
    }

    /// <summary>
    /// Switches the interface language through the view model.
    /// </summary>
    private void LangEN_Click(object sender, RoutedEventArgs e) => _vm.SetLanguage("EN");
    private void LangRU_Click(object sender, RoutedEventArgs e) => _vm.SetLanguage("RU");
}
