/*
 * Runs the update dialog's press-and-hold button. A pointer press or Enter/Space starts a hold,
 * and a timer widens a fill bar over 900 ms; releasing early cancels it. A completed hold either
 * ends a preview without installing or downloads the installer with progress and then runs it. The
 * shared flags _updateHoldActive and _updateDownloadStarted, plus _bannerUpdateCts, stop a second
 * hold, a dismissal or a second download while one is underway. The file also declares the
 * wave-mode labels, static brushes and two holder classes for card visuals.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;

using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using SoundyNative.Controls;
using Windows.UI;
using Windows.Foundation;
using Windows.System;

namespace SoundyNative.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Each wave mode is paired with the Russian label shown to the user for it.
    /// </summary>
    private static readonly (WaveService.WaveMode Mode, string Label)[] WaveModes =
    {
        (WaveService.WaveMode.Mix, "любое"),
        (WaveService.WaveMode.Energetic, "бодрое"),
        (WaveService.WaveMode.Calm, "спокойное"),
        (WaveService.WaveMode.Drive, "в дорогу"),
        (WaveService.WaveMode.Favorites, "любимое"),
        (WaveService.WaveMode.Discover, "незнакомое"),
        (WaveService.WaveMode.Niche, "нишевое"),
    };

    /// <summary>
    /// These are static, so a single set of brushes and thicknesses is shared by every HomePage
    /// instance.
    /// </summary>
    private static readonly SolidColorBrush _brWhite = new(Microsoft.UI.Colors.White);
    private static readonly SolidColorBrush _brBlack = new(Microsoft.UI.Colors.Black);
    private static readonly SolidColorBrush _brDefaultBorder = new(Color.FromArgb(20, 255, 255, 255));
    /// <summary>
    /// This is white like _brWhite, but it is a separate brush instance.
    /// </summary>
    private static readonly SolidColorBrush _brAccent = new(Microsoft.UI.Colors.White);
    private static readonly SolidColorBrush _brAccentPink = new(ThemeService.PinkAccentColor);
    private static readonly Thickness _thin = new(1);
    private static readonly Thickness _thick = new(2);

    private void UpdateHoldButton_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Once the download has begun, presses are ignored so the hold cannot restart.
        if (_updateDownloadStarted) return;
        var p = e.GetCurrentPoint(BtnUpdateHold);
        // With a mouse, only the left button starts a hold; touch and pen input pass straight
        // through.
        if (p.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !p.Properties.IsLeftButtonPressed) return;
        // The stored pointer id lets PointerReleased ignore releases that come from a different
        // pointer.
        _updateHoldPointerId = e.Pointer.PointerId;
        // Capture keeps the release arriving here even if the pointer leaves the button. A capture
        // failure is swallowed, so the hold still begins.
        try { BtnUpdateHold.CapturePointer(e.Pointer); } catch { }
        BeginUpdateHold();
        e.Handled = true;
    }

    private void UpdateHoldButton_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // If no pointer id is stored, as when the hold began from the keyboard, any release
        // cancels the hold.
        if (_updateHoldPointerId.HasValue && _updateHoldPointerId.Value != e.Pointer.PointerId) return;
        _updateHoldPointerId = null;
        CancelUpdateHold();
        e.Handled = true;
    }

    private void UpdateHoldButton_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
        {
            // Key auto-repeat raises KeyDown again and again. This guard keeps those repeats from
            // restarting the hold.
            if (!_updateHoldActive && !_updateDownloadStarted) BeginUpdateHold();
            e.Handled = true;
        }
    }

    private void UpdateHoldButton_KeyUp(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
        {
            // CancelUpdateHold does nothing when no hold is active, so a KeyUp after the hold
            // completes has no effect.
            CancelUpdateHold();
            e.Handled = true;
        }
    }

    private void UpdateDialogOverlay_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is ignored after the download starts, so the dialog cannot be closed during
        // installation.
        if (e.Key == VirtualKey.Escape && !_updateDownloadStarted)
        {
            DismissUpdateDialog();
            e.Handled = true;
        }
    }

    private void BeginUpdateHold()
    {
        if (_updateDownloadStarted || _updateHoldActive) return;
        _updateHoldActive = true;
        // Progress comes from elapsed wall-clock time rather than a tick count, so uneven timer
        // intervals do not lengthen the hold.
        _updateHoldStartedAt = DateTime.UtcNow;
        TxtUpdateHoldHint.Text = "Продолжайте удерживать · отпустите для отмены";
        _updateHoldTimer?.Start();
    }

    private void UpdateHoldTimer_Tick(object? sender, object e)
    {
        if (!_updateHoldActive) return;

        double elapsed = (DateTime.UtcNow - _updateHoldStartedAt).TotalMilliseconds;
        // For example, 450 ms elapsed gives 0.5, so the fill covers half the track. The clamp caps
        // an overshoot at 1.
        double progress = Math.Clamp(elapsed / 900d, 0d, 1d);
        UpdateHoldFill.Width = Math.Max(0d, UpdateHoldTrack.ActualWidth * progress);

        if (progress < 1d) return;

        // The hold state is cleared and _updateDownloadStarted is set here, so further presses,
        // keys and Escape are ignored from now on.
        _updateHoldActive = false;
        _updateHoldTimer?.Stop();
        _updateHoldPointerId = null;
        UpdateHoldFill.Width = UpdateHoldTrack.ActualWidth;
        _updateDownloadStarted = true;

        // Preview mode only simulates completion. It clears _updateDownloadStarted again so the
        // dialog can still be closed, and the disabled button prevents another hold.
        if (_updateDialogPreview)
        {
            UpdateDialogProgressPanel.Visibility = Visibility.Visible;
            UpdateDialogProgressBar.IsIndeterminate = false;
            UpdateDialogProgressBar.Value = 1;
            TxtUpdateDialogStatus.Text = "Предпросмотр завершён · реальный установщик не запускался.";
            TxtUpdateHoldAction.Text = "Предпросмотр готов";
            TxtUpdateHoldHint.Text = "Установка не запускалась";
            BtnUpdateHold.IsEnabled = false;
            _updateDownloadStarted = false;
            return;
        }

        // The task is not awaited; DownloadAndInstallUpdateAsync catches its own exceptions and
        // restores the UI.
        _ = DownloadAndInstallUpdateAsync();
    }

    private void CancelUpdateHold()
    {
        if (!_updateHoldActive) return;
        _updateHoldActive = false;
        _updateHoldTimer?.Stop();
        UpdateHoldFill.Width = 0;
        TxtUpdateHoldHint.Text = "Удерживайте кнопку · отпустите для отмены";
    }

    private async Task DownloadAndInstallUpdateAsync()
    {
        // A non-null source means a download is already in progress. It is cleared only on
        // failure, so a started installation cannot be triggered twice.
        if (_bannerUpdateCts != null) return;
        _bannerUpdateCts = new CancellationTokenSource();

        BtnUpdateHold.IsEnabled = false;
        BtnUpdateDialogClose.IsEnabled = false;
        TxtUpdateHoldAction.Text = "Загрузка обновления…";
        TxtUpdateHoldHint.Text = "Не закрывайте приложение во время подготовки";
        UpdateDialogProgressPanel.Visibility = Visibility.Visible;
        UpdateDialogProgressBar.IsIndeterminate = true;
        TxtUpdateDialogStatus.Text = "Подготавливаем установщик…";

        // Progress<T> captures the UI synchronization context when it is created, so this callback
        // updates controls on the UI thread. For example, f = 0.374 truncates to 37%.
        var progress = new Progress<double>(f =>
        {
            UpdateDialogProgressBar.IsIndeterminate = false;
            UpdateDialogProgressBar.Value = f;
            TxtUpdateDialogStatus.Text = $"Загрузка обновления · {(int)(f * 100)}%";
        });

        try
        {
            string exePath = await UpdateService.DownloadInstallerAsync(progress, _bannerUpdateCts.Token);
            TxtUpdateHoldAction.Text = "Запускаем установку…";
            TxtUpdateDialogStatus.Text = "Сейчас Soundy перезапустится и завершит установку.";
            UpdateDialogProgressBar.Value = 1;
            await UpdateService.RunInstallerAsync(exePath);
        }
        catch (Exception ex)
        {
            // On failure, the code restores the button, the close control and the flags, and nulls
            // the source so the user can hold again to retry.
            App.AppLog("Update download failed: " + ex.Message);
            TxtUpdateDialogStatus.Text = "Не удалось загрузить обновление: " + ex.Message;
            TxtUpdateHoldAction.Text = "Зажмите, чтобы повторить";
            TxtUpdateHoldHint.Text = "Отпустите кнопку в любой момент, чтобы отменить";
            UpdateDialogProgressBar.IsIndeterminate = false;
            UpdateDialogProgressBar.Value = 0;
            BtnUpdateHold.IsEnabled = true;
            BtnUpdateDialogClose.IsEnabled = true;
            _updateDownloadStarted = false;
            _bannerUpdateCts = null;
        }
    }

    private void UpdateDialogClose_Click(object sender, RoutedEventArgs e)
    {
        // The close button is also ignored while a download is running.
        if (_updateDownloadStarted) return;
        DismissUpdateDialog();
    }

    private void DismissUpdateDialog()
    {
        CancelUpdateHold();
        // Preview sessions skip UpdateService.MarkDismissed; only a real prompt passes the pending
        // version to it.
        if (!_updateDialogPreview)
            SoundyNative.Services.UpdateService.MarkDismissed(_pendingUpdateVersion, 0);
        UpdateDialogOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Holds the start and target values for each animated card property, together with the visual
    /// elements those values drive and the card's current slot.
    /// </summary>
    private sealed class WaveCardHolder
    {
        public double StartX;
        public double TargetX;
        public double StartY;
        public double TargetY;
        public double StartScaleX;
        public double TargetScaleX;
        public double StartScaleY;
        public double TargetScaleY;
        public double StartSkewY;
        public double TargetSkewY;
        public double StartShade;
        public double TargetShade;
        public double StartReflection;
        public double TargetReflection;
        public double StartOpacity;
        public double TargetOpacity;

        public Track Track { get; set; } = null!;
        public Grid Card { get; set; } = null!;
        public Border Surface { get; set; } = null!;
        public ScaleTransform SurfaceScale { get; set; } = null!;
        public CompositeTransform Transform { get; set; } = null!;
        public Border ShadeOverlay { get; set; } = null!;
        public Border HoverShadeOverlay { get; set; } = null!;
        public Image Reflection { get; set; } = null!;
        public ScaleTransform ReflectionScale { get; set; } = null!;
        public FrameworkElement EqBadge { get; set; } = null!;
        public int CurrentSlot { get; set; }
    }

    /// <summary>
    /// Links a track to its card's overlay elements and equalizer storyboard. The boolean flags
    /// record which state was last applied to the card.
    /// </summary>
    private sealed class TrackCardBinding
    {
        public Track Track { get; set; } = null!;
        public Panel Container { get; set; } = null!;
        public FrameworkElement EqOverlay { get; set; } = null!;
        public Storyboard EqSb { get; set; } = null!;
        public Border BorderOverlay { get; set; } = null!;
        public TextBlock TitleText { get; set; } = null!;
        public bool AppliedCurrent { get; set; }
        public bool AppliedPlaying { get; set; }
        public bool StateInit { get; set; }
    }
}
