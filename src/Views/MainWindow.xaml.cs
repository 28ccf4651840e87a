/*
 * Shows and hides the queue overlay and the fullscreen player overlay with storyboard animations,
 * choosing the direction from the view model's IsQueueOpen and IsFullscreen flags. It also drives
 * a timer-based drift of the fullscreen blurred background and resets the sidebar offset. The
 * field _fsAnimStoryboard holds the running fullscreen transition, so a later open or close can
 * stop it and continue from the overlay's current position, opacity and scale. The ambient timer
 * is created on first use and reused after that. These update methods run after the flags change;
 * they do not change the flags themselves.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Models;
using SoundyNative.ViewModels;
using SoundyNative.Services;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Numerics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Foundation;
using UiControls = Microsoft.UI.Xaml.Controls;

namespace SoundyNative;

/// <summary>
/// Главное окно приложения: интегрированный TitleBar (LocalSend-style), бейдж в правом углу.
/// </summary>
public sealed partial class MainWindow
{
    private void UpdateQueueVisibility()
    {
        // Before the view model is assigned, the call does nothing.
        if (_vm == null) return;

        if (_vm.IsQueueOpen)
        {
            // Показываем оверлей очереди: fade-in + лёгкий сдвиг снизу вверх
            ShowOnboardingTip("queue", "Очередь: треки в списке можно менять местами перетаскиванием");
            // Visibility is set before the storyboard starts so the fade from 0 can be seen.
            QueueOverlay.Visibility = Visibility.Visible;

            Storyboard sb = new Storyboard();
            DoubleAnimation fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(220) };
            Storyboard.SetTarget(fadeIn, QueueOverlay);
            Storyboard.SetTargetProperty(fadeIn, "Opacity");
            sb.Children.Add(fadeIn);

            // The slide animates the Y property of a TranslateTransform, so any other
            // RenderTransform (or none) is replaced to give the animation a valid target.
            if (QueueOverlay.RenderTransform is not TranslateTransform)
                QueueOverlay.RenderTransform = new TranslateTransform();

            DoubleAnimation slideUp = new DoubleAnimation { From = 30, To = 0, Duration = TimeSpan.FromMilliseconds(220), EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(slideUp, QueueOverlay.RenderTransform);
            Storyboard.SetTargetProperty(slideUp, "Y");
            sb.Children.Add(slideUp);

            sb.Begin();
        }
        else
        {
            // Repeated close calls on an overlay that is already collapsed return here instead of
            // animating again.
            if (QueueOverlay.Visibility == Visibility.Collapsed) return;

            Storyboard sb = new Storyboard();

            // Fade out + сдвиг вниз
            DoubleAnimation fadeOut = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(150) };
            Storyboard.SetTarget(fadeOut, QueueOverlay);
            Storyboard.SetTargetProperty(fadeOut, "Opacity");
            sb.Children.Add(fadeOut);

            if (QueueOverlay.RenderTransform is not TranslateTransform)
                QueueOverlay.RenderTransform = new TranslateTransform();

            // No From value is set, so the fade and slide start from whatever opacity and Y the
            // overlay has, for example halfway through the 220 ms opening.
            DoubleAnimation slideDown = new DoubleAnimation { To = 20, Duration = TimeSpan.FromMilliseconds(150), EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseIn } };
            Storyboard.SetTarget(slideDown, QueueOverlay.RenderTransform);
            Storyboard.SetTargetProperty(slideDown, "Y");
            sb.Children.Add(slideDown);

            // The overlay stays visible during the 150 ms fade and is collapsed only after the
            // storyboard finishes.
            sb.Completed += (s, e) =>
            {
                QueueOverlay.Visibility = Visibility.Collapsed;
            };

            sb.Begin();
        }
    }

    /// <summary>
    /// Лёгкое, непрерывное «живое» движение фонового блюра в фуллскрине
    /// (масштаб + медленное смещение) по таймеру каждые 25 мс.
    /// </summary>
    private void StartFullscreenAmbientAnim()
    {
        // The timer and its Tick handler are created once, so repeated starts do not stack
        // handlers.
        if (_fsAmbientTimer == null)
        {
            _fsAmbientTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(25)
            };
            _fsAmbientTimer.Tick += (s, e) =>
            {
                // Ticks change nothing outside fullscreen.
                if (!_vm.IsFullscreen) return;
                // With 25 ms ticks, the phase grows by about 0.8 per second. The scale then runs
                // between 1.108 and 1.132 with a period of about 9.5 s, X drifts ±7 over about
                // 16.7 s, and Y drifts ±5 over about 20 s.
                _fsAmbientPhase += 0.02;
                // Мягкий масштаб вокруг 1.12 и небольшое смещение по sin/cos
                var scaleAmt = 1.12 + 0.012 * Math.Sin(_fsAmbientPhase * 0.83);
                if (FsAmbientScale != null) { FsAmbientScale.ScaleX = scaleAmt; FsAmbientScale.ScaleY = scaleAmt; }
                if (FsAmbientShift != null)
                {
                    FsAmbientShift.X = 7 * Math.Sin(_fsAmbientPhase * 0.47);
                    FsAmbientShift.Y = 5 * Math.Cos(_fsAmbientPhase * 0.39);
                }
            };
        }
        _fsAmbientTimer.Start();
    }

    private void StopFullscreenAmbientAnim()
    {
        // Stopping before the timer exists is a no-op, and the phase is kept, so a restart
        // continues the motion where it left off.
        _fsAmbientTimer?.Stop();
    }

    /// <summary>
    /// Runs the enter or exit transition of the fullscreen overlay and starts or stops its timers
    /// and indicators. startY is worked out once per call: if RootGrid has not been measured and
    /// the window height is 0, the overlay travels from or to Y=900.
    /// </summary>
    private void UpdateFullscreenVisibility()
    {
        // Стартовая позиция Y: реальная высота RootGrid, иначе высота окна, иначе 900.
        double startY = (RootGrid != null && RootGrid.ActualHeight > 0)
            ? RootGrid.ActualHeight
            : ((Bounds.Height > 0) ? Bounds.Height : 900);

        // In the opening path the overlay is made visible first, then the standby idle timer,
        // ambient motion, lyrics, volume, speed and waiting dots are set up, and only after that
        // does the slide start.
        if (_vm.IsFullscreen)
        {
            FullscreenOverlay.Visibility = Visibility.Visible;
            KeepMiniPlayerAbovePageOverlays();
            ShowOnboardingTip("fullscreen", "Полноэкранный режим: StandBy активируется при бездействии через 1 мин");
            ResetStandByIdleTimer();

            // Запускаем непрерывное «живое» движение фона
            StartFullscreenAmbientAnim();

            // Update lyrics UI before transition
            UpdateLyricsUi(false);
            UpdateVolumeUi();
            UpdateSpeedUi();

            // Запускаем анимацию точек индикатора ожидания
            StartWaitingDotsAnim();
            // Фон готовим до начала анимации: блюр обложки или заглушка.
            if (_vm.CurrentTrack != null)
            {
                // An empty or whitespace cover URL counts as no cover. If BlurService returns
                // null, PlaceholderBlur is used instead.
                var url = !string.IsNullOrWhiteSpace(_vm.CurrentTrack.CoverUrl) ? _vm.CurrentTrack.CoverUrl : null;
                var blur = (url != null) ? BlurService.GetBlurredCover(url) : null;
                FsBlurredBackground.Source = blur ?? PlaceholderBlur;
            }
            else
            {
                FsBlurredBackground.Source = PlaceholderBlur;
            }
            // Продолжаем с текущего состояния, если оверлей ещё в движении
            var currentY = Trans_FullscreenOverlay != null && Trans_FullscreenOverlay.Y > 0 ? Trans_FullscreenOverlay.Y : startY;
            var currentOpacity = FullscreenOverlay.Opacity;
            var currentScaleX = Scale_FullscreenOverlay != null && Scale_FullscreenOverlay.ScaleX < 1 ? Scale_FullscreenOverlay.ScaleX : 0.95;
            var currentScaleY = Scale_FullscreenOverlay != null && Scale_FullscreenOverlay.ScaleY < 1 ? Scale_FullscreenOverlay.ScaleY : 0.95;
            // Stopping a storyboard returns the animated properties to their base values. That is
            // why the current values are read first and written back right after Stop.
            _fsAnimStoryboard?.Stop();
            if (Trans_FullscreenOverlay != null) Trans_FullscreenOverlay.Y = currentY;
            FullscreenOverlay.Opacity = currentOpacity;
            if (Scale_FullscreenOverlay != null) { Scale_FullscreenOverlay.ScaleX = currentScaleX; Scale_FullscreenOverlay.ScaleY = currentScaleY; }

            // Slide and scale take 420 ms while the fade takes 300 ms, so the overlay is fully
            // opaque before it settles.
            var sb = new Storyboard();


            // Scroll up from bottom to top
            var slideUp = new DoubleAnimation { From = currentY, To = 0, Duration = TimeSpan.FromMilliseconds(420), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(slideUp, Trans_FullscreenOverlay);
            Storyboard.SetTargetProperty(slideUp, "Y");

            // Fade in до 1
            var fadeIn = new DoubleAnimation { From = currentOpacity, To = 1, Duration = TimeSpan.FromMilliseconds(300) };
            Storyboard.SetTarget(fadeIn, FullscreenOverlay);
            Storyboard.SetTargetProperty(fadeIn, "Opacity");

            // Scale up до 1.0
            var scaleInX = new DoubleAnimation { From = currentScaleX, To = 1.0, Duration = TimeSpan.FromMilliseconds(420), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(scaleInX, Scale_FullscreenOverlay);
            Storyboard.SetTargetProperty(scaleInX, "ScaleX");
            var scaleInY = new DoubleAnimation { From = currentScaleY, To = 1.0, Duration = TimeSpan.FromMilliseconds(420), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(scaleInY, Scale_FullscreenOverlay);
            Storyboard.SetTargetProperty(scaleInY, "ScaleY");

            sb.Children.Add(slideUp);
            sb.Children.Add(fadeIn);
            sb.Children.Add(scaleInX);
            sb.Children.Add(scaleInY);

            // The storyboard is kept so that a close call can stop it mid-flight.
            _fsAnimStoryboard = sb;
            sb.Begin();
        }
        else
        {
            // Остановка, чтобы не нагружать CPU, пока оверлей скрыт
            StopFullscreenAmbientAnim();
            // Closing also leaves StandBy and stops the idle timer that the opening path reset.
            ExitStandByMode();
            _standByIdleTimer?.Stop();

            // Останавливаем анимацию точек индикатора ожидания
            StopWaitingDotsAnim();
            // The closing animation runs only when the overlay is on screen. Otherwise the overlay
            // is collapsed at once in the else branch.
            if (FullscreenOverlay.Visibility == Visibility.Visible)
            {
                // We always close back down to the very bottom (startY), representing a collapse back to the mini-player footprint
                var currentY = Trans_FullscreenOverlay != null ? Trans_FullscreenOverlay.Y : 0;
                var currentOpacity = FullscreenOverlay.Opacity;
                var currentScaleX = Scale_FullscreenOverlay != null ? Scale_FullscreenOverlay.ScaleX : 1;
                var currentScaleY = Scale_FullscreenOverlay != null ? Scale_FullscreenOverlay.ScaleY : 1;
                _fsAnimStoryboard?.Stop();
                if (Trans_FullscreenOverlay != null) Trans_FullscreenOverlay.Y = currentY;
                FullscreenOverlay.Opacity = currentOpacity;
                if (Scale_FullscreenOverlay != null) { Scale_FullscreenOverlay.ScaleX = currentScaleX; Scale_FullscreenOverlay.ScaleY = currentScaleY; }
                var sb = new Storyboard();

                // Scroll down from top back into the mini-player
                var slideDown = new DoubleAnimation { From = currentY, To = startY, Duration = TimeSpan.FromMilliseconds(340), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
                Storyboard.SetTarget(slideDown, Trans_FullscreenOverlay);
                Storyboard.SetTargetProperty(slideDown, "Y");

                // Fade out до 0
                var fadeOut = new DoubleAnimation { From = currentOpacity, To = 0, Duration = TimeSpan.FromMilliseconds(260) };
                Storyboard.SetTarget(fadeOut, FullscreenOverlay);
                Storyboard.SetTargetProperty(fadeOut, "Opacity");

                // Scale down до 0.94
                var scaleOutX = new DoubleAnimation { From = currentScaleX, To = 0.94, Duration = TimeSpan.FromMilliseconds(340), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
                Storyboard.SetTarget(scaleOutX, Scale_FullscreenOverlay);
                Storyboard.SetTargetProperty(scaleOutX, "ScaleX");
                var scaleOutY = new DoubleAnimation { From = currentScaleY, To = 0.94, Duration = TimeSpan.FromMilliseconds(340), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
                Storyboard.SetTarget(scaleOutY, Scale_FullscreenOverlay);
                Storyboard.SetTargetProperty(scaleOutY, "ScaleY");

                sb.Children.Add(slideDown);
                sb.Children.Add(fadeOut);
                sb.Children.Add(scaleOutX);
                sb.Children.Add(scaleOutY);

                // The overlay is collapsed and reset to Y=startY and opacity 0 only after the
                // closing animation ends. A Stop call from a reopen does not raise Completed, so
                // an interrupted close never collapses the overlay.
                sb.Completed += (s, ev) =>
                {
                    FullscreenOverlay.Visibility = Visibility.Collapsed;
                    // Reset position explicitly to bottom for next open
                    if (Trans_FullscreenOverlay != null) Trans_FullscreenOverlay.Y = startY;
                    FullscreenOverlay.Opacity = 0;
                    KeepMiniPlayerAbovePageOverlays();
                };

                // The closing storyboard is stored so that a reopen can stop it and resume from
                // its current values.
                _fsAnimStoryboard = sb;
                sb.Begin();
            }
            else
            {
                // If the overlay is already hidden, it is collapsed without animation, and the
                // mini player is still kept on top.
                FullscreenOverlay.Visibility = Visibility.Collapsed;
                KeepMiniPlayerAbovePageOverlays();
            }
        }
    }
    /// <summary>
    /// Sidebar is not shifted: its X offset is reset and the title bar regions are refreshed.
    /// </summary>
    private void UpdateSidebarCollapse()
    {
        // The method does nothing until both sidebar elements exist.
        if (SidebarRoot == null || SidebarRootTrans == null) return;
        // The horizontal offset is always set to 0 here, whatever collapse state applies.
        SidebarRootTrans.X = 0;
        // The title bar regions are recalculated after the sidebar offset changes.
        UpdateTitleBarRegions();
    }
}
