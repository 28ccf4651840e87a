/*
 * Runs the full-screen stand-by overlay: entering it hides the cursor, grows an intro visual in
 * and plays a short intro sound, and exiting it fades the overlay out and restores the cursor.
 * EnterStandByMode sets the starting values that StartStandByIntroEntrance animates from, then
 * PlayStandByIntro starts the sound. Three callbacks reveal the content, whichever comes first:
 * the media ending or failing, or a fallback timer. A 40 ms poll of the playback position triggers
 * the swell and particles once, and the shared flag _isStandByActive makes late callbacks do
 * nothing after ExitStandByMode.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.ViewModels;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    public void EnterStandByMode()
    {
        // Calling it again while stand-by is active does nothing, so the intro and its timers are
        // never started twice.
        if (_isStandByActive)
            return;

        if (!_vm.IsFullscreen)
            _vm.IsFullscreen = true;

        _isStandByActive = true;
        _standByPointerPositionInitialized = false;
        UpdateStandByTimeAndDate();
        UpdateTrackUi();

        _standByIntroSwellShown = false;
        _standByContentRevealed = false;
        StandByVisualizer.IsActive = true;

        // These starting values are read back as the From values of the entrance animations, so
        // changing them changes where the grow-in begins.
        StandByMainContent.Opacity = 0;
        StandByIntroVisual.Visibility = Visibility.Visible;
        StandByIntroVisual.Opacity = 0.42;
        StandByIntroScale.ScaleX = 0.88;
        StandByIntroScale.ScaleY = 0.88;
        StandByIntroTranslate.X = 0;
        StandByCoverMotion.Opacity = 0;
        StandByCoverMotionTranslateReset();
        StandByTextContent.Opacity = 0;
        StandByTextTranslate.X = -100;
        StandByBlurredBg.Opacity = 0.12;

        // Stops any fade-out still running from an earlier exit and puts the overlay back to full
        // opacity before it is shown again.
        _standByTransitionStoryboard?.Stop();
        StandByOverlay.Opacity = 1;
        StandByOverlay.Visibility = Visibility.Visible;
        HideStandByCursor();
        StartStandByIntroEntrance();
        PlayStandByIntro();

        // The idle timer stays stopped while stand-by is showing, and ExitStandByMode starts it
        // again through ResetStandByIdleTimer.
        _standByIdleTimer?.Stop();
    }

    public void ExitStandByMode()
    {
        if (!_isStandByActive)
            return;

        _isStandByActive = false;
        StandByVisualizer.IsActive = false;
        // Clearing _isStandByActive first makes any media or timer callback that is still queued
        // return at its guard.
        StopStandByIntro();

        _standByMotionStoryboard?.Stop();
        _standByIntroEntranceStoryboard?.Stop();
        _standByContentStoryboard?.Stop();
        _standByContentSafetyTimer?.Stop();
        _standByParticlesStoryboard?.Stop();
        StandByParticleLayer.Opacity = 0;
        StandByIntroVisual.Visibility = Visibility.Collapsed;
        StandByIntroVisual.Opacity = 0;
        StandByIntroScale.ScaleX = 0.82;
        StandByIntroScale.ScaleY = 0.82;
        StandByIntroTranslate.X = 0;
        StandByMainContent.Opacity = 0;
        StandByTextContent.Opacity = 0;
        StandByTextTranslate.X = -100;
        StandByCoverMotion.Opacity = 0;
        StandByCoverMotionTranslateReset();
        StandByBlurredBg.Opacity = 0.22;
        if (StandByCoverMotion?.RenderTransform is TranslateTransform coverTransform)
            coverTransform.Y = 0;

        // The completion callback checks the flag again because stand-by may be re-entered during
        // the fade; in that case the overlay must stay visible. Opacity goes back to 1 so the next
        // entry starts opaque.
        AnimateStandByOpacity(0, () =>
        {
            if (!_isStandByActive)
            {
                StandByOverlay.Visibility = Visibility.Collapsed;
                StandByOverlay.Opacity = 1;
            }
        });

        RestoreStandByCursor();

        ResetStandByIdleTimer();
    }

    private void StandByCoverMotionTranslateReset()
    {
        if (StandByCoverMotion?.RenderTransform is TranslateTransform transform)
        {
            transform.X = 0;
            transform.Y = 0;
        }
    }

    private void HideStandByCursor()
    {
        // Keeps a second hide from overwriting the stored previous cursor with the blank one.
        if (_standByCursorHidden)
            return;

        try
        {
            // Sets a null cursor and keeps the value SetNativeCursor returns so it can be restored
            // later; a failure is ignored and leaves the flag unset.
            _standByPreviousCursor = SetNativeCursor(nint.Zero);
            _standByCursorHidden = true;
        }
        catch
        {
        }
    }

    private void RestoreStandByCursor()
    {
        if (!_standByCursorHidden)
            return;

        try
        {
            // Uses the stored cursor if there is one, otherwise whatever LoadNativeCursor returns
            // for the given id.
            SetNativeCursor(_standByPreviousCursor != nint.Zero ? _standByPreviousCursor : LoadNativeCursor(nint.Zero, new nint(32512)));
        }
        catch
        {
        }
        finally
        {
            // The state is cleared even if the native call throws, so a later HideStandByCursor
            // runs again.
            _standByPreviousCursor = nint.Zero;
            _standByCursorHidden = false;
        }
    }

    private void StartStandByIntroEntrance()
    {
        _standByIntroEntranceStoryboard?.Stop();

        // Each animation starts from the element's current value, so the grow-in continues from
        // wherever EnterStandByMode or an earlier run left it. For example, scale goes 0.88 to 1
        // over 720 ms.
        var opacity = new DoubleAnimation
        {
            From = StandByIntroVisual.Opacity,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(650),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(opacity, StandByIntroVisual);
        Storyboard.SetTargetProperty(opacity, "Opacity");

        var scaleX = new DoubleAnimation
        {
            From = StandByIntroScale.ScaleX,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(720),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(scaleX, StandByIntroScale);
        Storyboard.SetTargetProperty(scaleX, "ScaleX");

        var scaleY = new DoubleAnimation
        {
            From = StandByIntroScale.ScaleY,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(720),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(scaleY, StandByIntroScale);
        Storyboard.SetTargetProperty(scaleY, "ScaleY");

        var backgroundOpacity = new DoubleAnimation
        {
            From = StandByBlurredBg.Opacity,
            To = 0.22,
            Duration = TimeSpan.FromMilliseconds(720),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(backgroundOpacity, StandByBlurredBg);
        Storyboard.SetTargetProperty(backgroundOpacity, "Opacity");

        _standByIntroEntranceStoryboard = new Storyboard();
        _standByIntroEntranceStoryboard.Children.Add(opacity);
        _standByIntroEntranceStoryboard.Children.Add(scaleX);
        _standByIntroEntranceStoryboard.Children.Add(scaleY);
        _standByIntroEntranceStoryboard.Children.Add(backgroundOpacity);
        try
        {
            _standByIntroEntranceStoryboard.Begin();
        }
        catch
        {
            // If the storyboard cannot start, the final values are set directly so the intro still
            // ends up fully shown.
            StandByIntroVisual.Opacity = 1;
            StandByIntroScale.ScaleX = 1;
            StandByIntroScale.ScaleY = 1;
            StandByBlurredBg.Opacity = 0.22;
        }
    }

    private void PlayStandByIntro()
    {
        var introPath = Path.Combine(AppContext.BaseDirectory, "Assets", "imac-siri.mp3");
        // If there is no intro sound, the content is revealed at once and no timers or player are
        // created.
        if (!File.Exists(introPath))
        {
            RevealStandByContent();
            return;
        }

        _standByIntroFallbackTimer?.Stop();
        // A 20-second safety net reveals the content if neither MediaEnded nor MediaFailed ever
        // arrives.
        _standByIntroFallbackTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        _standByIntroFallbackTimer.Tick += (_, _) => RevealStandByContent();
        _standByIntroFallbackTimer.Start();

        try
        {
            var player = new MediaPlayer
            {
                Volume = 0.78
            };
            _standByIntroPlayer = player;
            // Media events can arrive off the UI thread, so the reveal is queued on the window's
            // DispatcherQueue.
            player.MediaEnded += (_, _) => DispatcherQueue.TryEnqueue(RevealStandByContent);
            player.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(RevealStandByContent);
            player.MediaOpened += (_, _) =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    // Ignores events from a player that has since been replaced, from a stand-by
                    // that has ended, or from an intro whose content is already shown.
                    if (!_isStandByActive || _standByIntroPlayer != player || _standByContentRevealed)
                        return;

                    try
                    {
                        var duration = player.PlaybackSession.NaturalDuration;
                        // Only a plausible length under two minutes narrows the fallback. An
                        // unknown, zero or huge duration keeps the 20-second timer.
                        if (duration <= TimeSpan.Zero || duration >= TimeSpan.FromMinutes(2) || duration == TimeSpan.MaxValue)
                            return;

                        _standByIntroFallbackTimer?.Stop();
                        if (_standByIntroFallbackTimer is null)
                            return;

                        // Example: an 8-second clip moves the fallback to 10 seconds after the
                        // media opened.
                        _standByIntroFallbackTimer.Interval = duration + TimeSpan.FromSeconds(2);
                        _standByIntroFallbackTimer.Start();
                    }
                    catch
                    {
                    }
                });
            player.Source = MediaSource.CreateFromUri(new Uri(introPath, UriKind.Absolute));
            _standByIntroPollTimer?.Stop();
            _standByIntroPollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(40)
            };
            // Every 40 ms the tick checks whether playback has reached 760 ms.
            // TriggerStandBySwell's own flag makes every tick after the first do nothing.
            _standByIntroPollTimer.Tick += (_, _) =>
            {
                if (!_isStandByActive || _standByIntroPlayer != player)
                    return;

                try
                {
                    if (player.PlaybackSession.Position >= TimeSpan.FromMilliseconds(760))
                        TriggerStandBySwell();
                }
                catch
                {
                }
            };
            _standByIntroPollTimer.Start();
            player.Play();
        }
        catch
        {
            // Any failure while setting up the player ends the intro and shows the content
            // straight away.
            StopStandByIntro();
            RevealStandByContent();
        }
    }

    private void TriggerStandBySwell()
    {
        if (!_isStandByActive || _standByIntroSwellShown || _standByContentRevealed)
            return;

        _standByIntroSwellShown = true;
        // The swell cuts the grow-in short and snaps the visual and background to the entrance's
        // end values.
        _standByIntroEntranceStoryboard?.Stop();
        StandByIntroVisual.Visibility = Visibility.Visible;
        StandByIntroVisual.Opacity = 1;
        StandByIntroScale.ScaleX = 1;
        StandByIntroScale.ScaleY = 1;
        StandByBlurredBg.Opacity = 0.22;
        StartStandByParticles();
    }

    private void StartStandByParticles()
    {
        _standByParticlesStoryboard?.Stop();
        StandByParticleLayer.Opacity = 1;

        // Each tuple holds an element, its transform, its left and top as fractions of the overlay
        // size, the cycle length in ms, a start delay in ms and a peak opacity.
        var particles = new[]
        {
            (StandByParticle1, StandByParticleTransform1, 0.10, 0.22, 3600, 0, 0.36),
            (StandByParticle2, StandByParticleTransform2, 0.23, 0.76, 4400, 280, 0.26),
            (StandByParticle3, StandByParticleTransform3, 0.39, 0.14, 3900, 530, 0.32),
            (StandByParticle4, StandByParticleTransform4, 0.56, 0.83, 5100, 170, 0.24),
            (StandByParticle5, StandByParticleTransform5, 0.72, 0.20, 4200, 650, 0.34),
            (StandByParticle6, StandByParticleTransform6, 0.88, 0.70, 4700, 390, 0.28),
            (StandByParticle7, StandByParticleTransform7, 0.94, 0.38, 3800, 820, 0.30),
            (StandByParticle8, StandByParticleTransform8, 0.34, 0.49, 4900, 1040, 0.22)
        };

        var storyboard = new Storyboard();
        // A floor of 1 keeps the positions defined if the overlay has not been measured yet.
        // Example: particle 1 on a 1920x1080 overlay sits at left 192, top 237.6.
        var width = Math.Max(1, StandByOverlay.ActualWidth);
        var height = Math.Max(1, StandByOverlay.ActualHeight);

        foreach (var (ellipse, transform, x, y, duration, beginOffset, maxOpacity)in particles)
        {
            Canvas.SetLeft(ellipse, width * x);
            Canvas.SetTop(ellipse, height * y);
            ellipse.Opacity = 0.03;
            transform.Y = 0;

            // The fade and the drift share the same duration and delay, so each particle brightens
            // as it rises and dims as it falls. Particle 1 goes from 0.03 to 0.36 opacity and up
            // 15 px over 3.6 s, then back over another 3.6 s, without end.
            var fade = new DoubleAnimation
            {
                From = 0.03,
                To = maxOpacity,
                Duration = TimeSpan.FromMilliseconds(duration),
                BeginTime = TimeSpan.FromMilliseconds(beginOffset),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(fade, ellipse);
            Storyboard.SetTargetProperty(fade, "Opacity");

            var drift = new DoubleAnimation
            {
                From = 0,
                To = -15,
                Duration = TimeSpan.FromMilliseconds(duration),
                BeginTime = TimeSpan.FromMilliseconds(beginOffset),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(drift, transform);
            Storyboard.SetTargetProperty(drift, "Y");

            storyboard.Children.Add(fade);
            storyboard.Children.Add(drift);
        }

        // The storyboard is kept so that a later call here or ExitStandByMode can stop it.
        _standByParticlesStoryboard = storyboard;
        storyboard.Begin();
    }
}
