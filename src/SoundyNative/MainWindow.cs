/*
 * Handles several main-window tasks: admin edits to a user's role and badges, opening the artist
 * profile link, a dialog that asks for an email code, publishing broadcast announcements, the
 * animated onboarding setup, and driving the intro WebView2 page. The admin handlers first write
 * through AuthService, then refresh the selected-user view and append a line to the terminal log.
 * The onboarding sequence fades the auth panel out, builds one row per setup step, runs the steps
 * in order and then calls FinishOnboarding. Intro progress is pushed into the loaded page by
 * running a script, and is skipped once the intro has been dismissed or the app is entering.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Pickers;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns early when the preset equals the current role, so nothing is written or logged
    /// again. Otherwise it applies the preset, refreshes the selected user and rebuilds the
    /// accounts list using the current search text.
    /// </summary>
    private void ApplyRolePresetFromAdmin(string currentRole, string email, string displayName, string preset)
    {
        if (currentRole == preset)
        {
            return;
        }
        SoundyNative.Services.AuthService.ApplyRolePreset(email, preset);
        RefreshSelectedAdminUser();
        PopulateAdminAccountsList(AdminUserSearchBox.Text);
        AppendTerminalLog("Роль «" + preset + "» назначена: " + displayName);
    }

    /// <summary>
    /// granted is the state before the toggle, so true logs the "removed" wording and false logs
    /// the "issued" wording. Unlike a role change, only the selected user is refreshed, not the
    /// accounts list.
    /// </summary>
    private void ToggleBadgeFromAdmin(string email, string badgeId, string badgeTitle, bool granted, string displayName)
    {
        SoundyNative.Services.AuthService.ToggleBadge(email, badgeId);
        RefreshSelectedAdminUser();
        AppendTerminalLog(string.Format("{0} значок «{1}»: {2}", granted ? "Снят" : "Выдан", badgeTitle, displayName));
    }

    private async void OpenArtistProfile()
    {
        // Only absolute http or https URLs are launched. A null, relative or other-scheme value
        // returns silently.
        if (!Uri.TryCreate(_artistProfileUrl, UriKind.Absolute, out Uri url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        try
        {
            await Windows.System.Launcher.LaunchUriAsync(url);
        }
        catch (Exception ex)
        {
            App.AppLog("Artist profile link failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the trimmed code only when the primary button was pressed and the code has at least
    /// 4 characters; MaxLength caps input at 6. For example, " 12345 " gives "12345", while "123"
    /// or cancelling gives null.
    /// </summary>
    private async Task<string> PromptEmailCodeAsync(string email)
    {
        TextBox codeBox = new TextBox
        {
            PlaceholderText = "Код из письма",
            MaxLength = 6
        };
        // The Number input scope only suggests a numeric touch keyboard. It does not stop
        // non-digit characters from being typed.
        codeBox.InputScope = new InputScope
        {
            Names = { new InputScopeName(InputScopeNameValue.Number) }
        };
        // XamlRoot is taken from the window content so the dialog has a visual tree to attach to
        // when shown.
        ContentDialog contentDialog = new ContentDialog
        {
            Title = "подтвердите почту",
            Content = new StackPanel
            {
                Spacing = 12.0,
                Width = 340.0,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Мы отправили код на " + email,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(179, 255, 255, 255))
                    },
                    codeBox
                }
            },
            PrimaryButtonText = "подтвердить",
            CloseButtonText = "отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        ContentDialogResult dialogResult = await contentDialog.ShowAsync();
        return (dialogResult == ContentDialogResult.Primary && codeBox.Text.Trim().Length >= 4) ? codeBox.Text.Trim() : null;
    }

    private async void BtnBroadcastSubmit_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional reads allow for missing controls. Whitespace-only input trims to
        // empty and fails the checks below.
        string title = TxtBroadcastTitle?.Text?.Trim() ?? "";
        string content = TxtBroadcastContent?.Text?.Trim() ?? "";
        bool pin = ChkBroadcastPin?.IsChecked ?? false;

        if (string.IsNullOrWhiteSpace(title))
        {
            ShowNotificationToast("Объявление", "Введите заголовок объявления");
            return;
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            ShowNotificationToast("Объявление", "Введите текст объявления");
            return;
        }

        // The button stays disabled while the request is in flight to block duplicate posts. It is
        // re-enabled whatever the outcome.
        if (BtnBroadcastSubmit != null)
        {
            BtnBroadcastSubmit.IsEnabled = false;
        }

        var (success, error) = await NotificationService.BroadcastNotificationAsync(title, content, pin);
        if (BtnBroadcastSubmit != null)
        {
            BtnBroadcastSubmit.IsEnabled = true;
        }

        // On success the form is reset and the composer hidden. On failure the fields keep their
        // text so the user can retry.
        if (success)
        {
            if (TxtBroadcastTitle != null)
            {
                TxtBroadcastTitle.Text = "";
            }

            if (TxtBroadcastContent != null)
            {
                TxtBroadcastContent.Text = "";
            }

            if (ChkBroadcastPin != null)
            {
                ChkBroadcastPin.IsChecked = false;
            }

            if (BroadcastComposerPanel != null)
            {
                BroadcastComposerPanel.Visibility = Visibility.Collapsed;
            }

            ShowNotificationToast("Объявление", "Объявление успешно опубликовано!");
        }
        else
        {
            // Falls back to a generic message when the service returns no error text.
            ShowNotificationToast("Ошибка отправки", error ?? "Не удалось отправить");
        }
    }

    private async void RunOnboardingSetup()
    {
        FadeElement(OnbBgWeb, OnbBgWeb.Opacity, 1.0, 400.0);
        FadeElement(OnbAuth, OnbAuth.Opacity, 0.0, 260.0);
        // Waits 270 ms, slightly longer than the 260 ms fade, so the auth panel is fully
        // transparent before it is collapsed.
        await Task.Delay(270);

        OnbAuth.Visibility = Visibility.Collapsed;
        OnbSetup.Visibility = Visibility.Visible;
        FadeElement(OnbSetup, 0.0, 1.0, 400.0);
        string[] steps = new string[3] { "Оптимизация", "Применение базовых настроек", "Проверка на баги" };
        List<ProgressRing> rings = new List<ProgressRing>();
        List<SfIcon> checks = new List<SfIcon>();
        // The host is cleared first so that its children line up index by index with steps, rings
        // and checks; the cast to Grid in the loop below relies on this.
        OnbStepsHost.Children.Clear();
        foreach (string step in steps)
        {
            // Each row starts dimmed at 0.35. The ring and the check share one grid cell, and only
            // one of them is made visible at a time.
            Grid row = new Grid
            {
                Opacity = 0.35
            };
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(30.0)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            ProgressRing ring = new ProgressRing
            {
                Width = 18.0,
                Height = 18.0,
                IsActive = false,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(byte.MaxValue, 52, 211, 153)),
                VerticalAlignment = VerticalAlignment.Center
            };
            SfIcon check = new SfIcon
            {
                Symbol = SfSymbol.Checkmark,
                Size = 14.0,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(byte.MaxValue, 52, 211, 153)),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            Grid iconHost = new Grid();
            iconHost.Children.Add(ring);
            iconHost.Children.Add(check);
            Grid.SetColumn(iconHost, 0);
            TextBlock element = new TextBlock
            {
                Text = step,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 14.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(element, 1);
            row.Children.Add(iconHost);
            row.Children.Add(element);
            OnbStepsHost.Children.Add(row);
            rings.Add(ring);
            checks.Add(check);
        }

        // Steps run one after another at about 720 ms each. Three steps take roughly 2160 ms, then
        // the title changes, and after another 650 ms onboarding finishes.
        for (int i = 0; i < steps.Length; i++)
        {
            AnimateDouble((Grid)OnbStepsHost.Children[i], "Opacity", 1.0, 220.0);
            rings[i].IsActive = true;
            await Task.Delay(720);
            rings[i].IsActive = false;
            rings[i].Visibility = Visibility.Collapsed;
            checks[i].Visibility = Visibility.Visible;
            AnimateDouble(checks[i], "Opacity", 1.0, 200.0);
        }

        if (OnbSetupTitle != null)
        {
            OnbSetupTitle.Text = "Готово";
        }

        await Task.Delay(650);
        FinishOnboarding();
    }

    /// <summary>
    /// All errors are swallowed. If the asset file is missing, the WebView is initialized but never
    /// navigated. Context menus and dev tools are turned off before any page loads.
    /// </summary>
    private static async Task InitializeWebViewAsync(Microsoft.UI.Xaml.Controls.WebView2 wv, Windows.UI.Color bg, string file)
    {
        try
        {
            if (wv == null)
            {
                return;
            }

            wv.DefaultBackgroundColor = bg;
            await wv.EnsureCoreWebView2Async();
            if (wv.CoreWebView2 != null)
            {
                wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                string assetPath = Path.Combine(AppContext.BaseDirectory, "Assets", file);
                if (File.Exists(assetPath))
                {
                    wv.CoreWebView2.Navigate(new Uri(assetPath).AbsoluteUri);
                }
            }
        }
        catch
        {
        }
    }

    private async Task UpdateIntroProgressAsync(double percent, string status)
    {
        if (_introWebView == null || _helloDismissed || _isEntering)
        {
            return;
        }

        try
        {
            // Invariant culture keeps a dot as the decimal separator, e.g. 37 becomes "37.0". A
            // comma culture would split the number into two JavaScript arguments.
            string percentText = percent.ToString("F1", CultureInfo.InvariantCulture);
            // JSON-serializing the status yields a quoted, escaped JavaScript string literal, so
            // quotes in the text cannot break the script.
            string statusJson = JsonSerializer.Serialize(status);
            // The script checks that window.updateProgress exists, so calling it before the page
            // defines the function does nothing instead of raising a script error.
            string script = "if (window.updateProgress) window.updateProgress(" + percentText + ", " + statusJson + ");";
            await _introWebView.ExecuteScriptAsync(script);
        }
        catch
        {
        }
    }
}
