/*
 * Code-behind for the settings page: shared brushes for navigation item states, plus handlers for
 * picking a custom background image, changing the account password, checking for updates, clearing
 * the artwork cache and history, and saving the current look as a custom preset. Handlers that
 * change SettingsService.Settings call MarkDirty afterwards. Every dialog is given the page's
 * XamlRoot so it can be shown over this page. Destructive actions first ask for confirmation and
 * return early unless the primary button was chosen.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using WinRT.Interop;
using System.Numerics;
using SoundyNative.ViewModels;
using SoundyNative.Services;

namespace SoundyNative.Views;

public sealed partial class SettingsPage : Page
{
    // Nav states
    private static readonly SolidColorBrush _navIdleBg    = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
    /// <summary>
    /// Static brushes shared by every page instance: idle items have a fully transparent background
    /// (alpha 0) and this muted grey text.
    /// </summary>
    private static readonly SolidColorBrush _navIdleFg    = new SolidColorBrush(Color.FromArgb(255, 160, 160, 170));
    private static readonly SolidColorBrush _navPrimaryActiveFg = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
    /// <summary>
    /// The active rail item gets an opaque near-black background rather than staying transparent.
    /// </summary>
    private static readonly SolidColorBrush _railActiveBg = new SolidColorBrush(Color.FromArgb(255, 29, 29, 31));

    private async void BrowseCustomBg_Click(object? sender, RoutedEventArgs e)
{
    try
    {
        var openPicker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop WinUI FileOpenPicker must be tied to the app window's handle before it can be
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(openPicker, App.WindowHandle);
        openPicker.FileTypeFilter.Add(".jpg");
        openPicker.FileTypeFilter.Add(".jpeg");
        openPicker.FileTypeFilter.Add(".png");
        openPicker.FileTypeFilter.Add(".webp");
        openPicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;

        var file = await openPicker.PickSingleFileAsync();
        // The picker returns null when the user cancels, and then nothing is changed or marked
        // dirty.
        if (file != null)
        {
            // The full path is stored in settings, while the text box shows only the file name.
            SoundyNative.Services.SettingsService.Settings.CustomBackgroundPath = file.Path;

            if (TxtCustomBgPath != null)
                TxtCustomBgPath.Text = file.Name;

            // The background is applied at once as a preview, and MarkDirty flags the change as
            // unsaved.
            MainWindow.Instance?.ApplyBackgroundSettings();
            MarkDirty();
        }
    }
    catch { }
}

private async void ShowChangePasswordDialog()
{
    var oldBox = new Microsoft.UI.Xaml.Controls.PasswordBox { PlaceholderText = "Текущий пароль" };
    var newBox = new Microsoft.UI.Xaml.Controls.PasswordBox { PlaceholderText = "Новый пароль (минимум 6 символов)" };
    var repBox = new Microsoft.UI.Xaml.Controls.PasswordBox { PlaceholderText = "Повторите новый пароль" };
    var error = new Microsoft.UI.Xaml.Controls.TextBlock
    {
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 113, 113)),
        TextWrapping = TextWrapping.Wrap, FontSize = 12.5
    };
    var d = new Microsoft.UI.Xaml.Controls.ContentDialog
    {
        Title = "сменить пароль",
        Content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Width = 320,
            Children = { oldBox, newBox, repBox, error } },
        PrimaryButtonText = "сохранить",
        CloseButtonText = "отмена",
        DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        XamlRoot = this.XamlRoot
    };
    d.PrimaryButtonClick += async (sender, args) =>
    {
        // The deferral keeps the dialog open while the async password change runs; completing it
        // in finally releases the dialog even if the call throws.
        var deferral = args.GetDeferral();
        try
        {
            // Setting args.Cancel keeps the dialog open with the error shown. Length is checked
            // first, so "abc" typed twice fails on length, not mismatch; the server is called only
            // after both local checks pass.
            if (newBox.Password.Length < 6) { error.Text = "Новый пароль — минимум 6 символов"; args.Cancel = true; return; }
            if (newBox.Password != repBox.Password) { error.Text = "Пароли не совпадают"; args.Cancel = true; return; }
            var (ok, err) = await SoundyNative.Services.AuthService.ChangePasswordAsync(oldBox.Password, newBox.Password);
            // If the service reports failure without a message, a generic text is shown instead.
            if (!ok) { error.Text = err ?? "Не удалось сменить пароль"; args.Cancel = true; }
        }
        finally { deferral.Complete(); }
    };
    var result = await d.ShowAsync();
    // Primary is returned only when the click handler did not cancel, so this runs only after a
    // successful change.
    if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        TxtAccountSub.Text = SoundyNative.Services.AuthService.Current?.Email + " • пароль изменён";
}

private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
{
    var dialog = new ContentDialog
    {
        Title = "Обновления Soundy",
        Content = "Установлена версия Soundy 1.0.3. Проверить наличие обновлений?",
        PrimaryButtonText = "Проверить",
        CloseButtonText = "Позже",
        XamlRoot = XamlRoot
    };
    var choice = await dialog.ShowAsync();
    // Any other result, such as Close or dismissing the dialog, skips the check entirely.
    if (choice != ContentDialogResult.Primary) return;
    await UpdateService.CheckForUpdatesAsync();
    // PendingUpdate is a nullable tuple; when it has a value, its first element is shown in the
    // text.
    var pending = UpdateService.PendingUpdate;
    var done = new ContentDialog
    {
        Title = StartupValueName,
        Content = pending.HasValue ? "Доступно обновление Soundy " + pending.Value.Item1 + "." : "У вас установлена последняя версия.",
        CloseButtonText = "Понятно",
        XamlRoot = XamlRoot
    };
    await done.ShowAsync();
}

private async void ClearArtworkCacheButton_Click(object sender, RoutedEventArgs e)
{
    // Only the exact value "EN" selects English; any other language code falls back to Russian
    // texts.
    var isEnglish = SoundyNative.Services.LocalizationService.CurrentLanguage == "EN";
    var confirm = new ContentDialog
    {
        Title = isEnglish ? "Clear artwork cache?" : "Очистить кэш обложек?",
        Content = isEnglish
            ? "Only temporary cover images will be removed. Downloaded music, playlists and settings are safe. Covers will be downloaded again when needed."
            : "Удалятся только временные изображения обложек. Загруженная музыка, плейлисты и настройки останутся. Обложки скачаются заново при необходимости.",
        PrimaryButtonText = isEnglish ? "Clear cache" : "Очистить кэш",
        CloseButtonText = isEnglish ? "Cancel" : "Отмена",
        DefaultButton = ContentDialogButton.Close,
        XamlRoot = XamlRoot
    };
    if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

    // The call returns the bytes freed and the number of files removed; stats are refreshed
    // afterwards so the page figures match the new disk state, and N0 groups digits, e.g. 1234
    // files shows as "1,234" in an English culture.
    var (bytes, files) = SoundyNative.Services.CoverCacheService.ClearDiskCache();
    RefreshStorageStats();
    StorageActionStatus.Text = isEnglish
        ? $"Removed {files:N0} covers and freed {FormatBytes(bytes)}."
        : $"Удалено обложек: {files:N0}; освобождено {FormatBytes(bytes)}.";
}

private async void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
{
    var isEnglish = SoundyNative.Services.LocalizationService.CurrentLanguage == "EN";
    var confirm = new ContentDialog
    {
        Title = isEnglish ? "Clear listening history?" : "Очистить историю прослушивания?",
        Content = isEnglish
            ? "This removes the local Recently Played history for the current account. This action cannot be undone."
            : "Будет удалена локальная история «Недавно прослушано» текущего аккаунта. Это действие нельзя отменить.",
        PrimaryButtonText = isEnglish ? "Clear history" : "Очистить историю",
        CloseButtonText = isEnglish ? "Cancel" : "Отмена",
        DefaultButton = ContentDialogButton.Close,
        XamlRoot = XamlRoot
    };
    if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

    // The history is cleared through the shared view model instance; the status text is set after
    // the call.
    MainViewModel.Instance?.ClearUserHistory();
    PrivacyActionStatus.Text = isEnglish ? "Listening history cleared." : "История прослушивания очищена.";
}

private async void SaveCustomPresetButton_Click(object sender, RoutedEventArgs e)
{
    // Only the preset name changes here; the theme, accent, background and effect values already
    // in Settings are kept as they are, and the Custom card is highlighted to match.
    SoundyNative.Services.SettingsService.Settings.CurrentPreset = "Custom";
    UpdatePresetCardsHighlight("Custom");
    MarkDirty();

    var info = new ContentDialog
    {
        Title = "свой стиль оформления",
        Content = "Текущая комбинация темы, акцента, фона и эффектов сохранена как ваш персональный стиль (custom).\nвы можете продолжать настраивать любые параметры ниже!",
        CloseButtonText = "понятно",
        XamlRoot = this.XamlRoot
    };
    await info.ShowAsync();
}

}
