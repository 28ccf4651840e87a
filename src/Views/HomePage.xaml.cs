/*
 * Builds the home page's footer cover mosaic and the cover carousel for the wave, and handles the
 * wave list button. GetCarouselSlots picks a main track and up to six distinct tracks on each
 * side, keyed by signed slot position. CreateWaveCoverCard turns one track into a card posed by
 * GetSlotTransform, wires hover easing through SetupCardHover, and plays on tap. The carousel
 * shares _activeCards, _exitingCards and _swapRenderHandler with the rest of the page class.
 * PauseWaveStackAnimation first detaches any running per-frame handler and drops exiting cards,
 * then snaps every active card to its slot pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.ViewModels;

namespace SoundyNative.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Fills the footer with a fixed label and a mosaic of up to six covers taken from recent and
    /// upcoming wave tracks.
    /// </summary>
    private void UpdateHomeFooter()
    {
        // If the label element is null, the method returns before touching the mosaic too, so
        // nothing in the footer changes.
        if (HomeFooterVersion is null)
            return;

        HomeFooterVersion.Text = "soundy для windows 1.0.3";

        // Recently played tracks come first, tracks without a cover are dropped, and only the
        // first track per cover URL is kept. For example, eight tracks sharing four URLs give four
        // cells.
        var tracks = ViewModel.RecentlyPlayed
            .Concat(ViewModel.WaveUpcomingTracks)
            .Where(t => !string.IsNullOrWhiteSpace(t.CoverUrl))
            .GroupBy(t => t.CoverUrl)
            .Select(g => g.First())
            .Take(6)
            .ToList();

        HomeFooterMosaic.Children.Clear();
        // The mosaic is hidden with fewer than three covers, but the loop below still adds their
        // cells.
        HomeFooterMosaic.Visibility = tracks.Count >= 3 ? Visibility.Visible : Visibility.Collapsed;

        for (int i = 0; i < tracks.Count; i++)
        {
            var img = Services.CoverCacheService.NewCover(
                tracks[i].CoverUrl, 88, Microsoft.UI.Xaml.Media.Stretch.UniformToFill, true);
            img.Width = img.Height = 88;

            var cell = new Grid
            {
                Width = 88,
                Height = 88,
                CornerRadius = new CornerRadius(15),
                Children = { img }
            };
            // Cells fill a three-column grid row by row: index 4 lands in column 1, row 1.
            Grid.SetColumn(cell, i % 3);
            Grid.SetRow(cell, i / 3);
            HomeFooterMosaic.Children.Add(cell);
        }
    }

    /// <summary>
    /// Starts the wave only when it is inactive or the queue is empty, then always opens the queue
    /// panel.
    /// </summary>
    private void WaveList_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsWaveActive || ViewModel.Queue.Count == 0)
            ViewModel.PlayMyWave(null);
        ViewModel.IsQueueOpen = true;
    }

    /// <summary>
    /// Detaches the per-frame swap handler before removing exiting cards from the host. The list is
    /// cleared so the same cards are not removed twice.
    /// </summary>
    private void CancelCarouselAnimation()
    {
        if (_swapRenderHandler != null)
        {
            CompositionTarget.Rendering -= _swapRenderHandler;
            _swapRenderHandler = null;
        }

        foreach (var exit in _exitingCards)
            WaveCarouselHost?.Children.Remove(exit.Card);
        _exitingCards.Clear();
    }

    /// <summary>
    /// Stops any swap in progress and places each active card exactly at the pose for its
    /// CurrentSlot, with full opacity and the slot's z-index.
    /// </summary>
    private void PauseWaveStackAnimation()
    {
        CancelCarouselAnimation();

        foreach (var holder in _activeCards)
        {
            var pose = GetSlotTransform(holder.CurrentSlot);
            holder.Transform.TranslateX = pose.translateX;
            holder.Transform.TranslateY = pose.translateY;
            holder.Transform.ScaleX = pose.scaleX;
            holder.Transform.ScaleY = pose.scaleY;
            holder.Transform.SkewY = pose.skew;
            holder.ShadeOverlay.Opacity = pose.shade;
            holder.Reflection.Opacity = pose.reflectionOpacity;
            holder.Card.Opacity = 1;
            Canvas.SetZIndex(holder.Card, pose.rest);
        }
    }

    /// <summary>
    /// Starts fast and settles at 1: t = 0.5 gives 1 - 0.125 = 0.875.
    /// </summary>
    private static double EaseOutCubic(double t) => 1 - Math.Pow(1 - t, 3);

    /// <summary>
    /// Position 0 is the centre card, negative positions are to the left and positive to the right.
    /// Every tuple value is derived from the distance to the centre and the host width.
    /// </summary>
    private (double translateX, double translateY, double scaleX, double scaleY,
        double skew, double shade, double reflectionOpacity, int rest) GetSlotTransform(int position)
    {
        double W = WaveCarouselHost?.ActualWidth ?? 0;
        // Scales the layout to the host width against a 1540 reference. A 1540 or wider host gives
        // 1.0, an 800 host gives 0.519, which is clamped to 0.52, and a host with no width yet
        // gives 1.0.
        double wScale = Math.Clamp(W > 0 ? W / 1540.0 : 1.0, 0.52, 1.0);
        int dist = Math.Abs(position);
        int side = position == 0 ? 0 : (position > 0 ? 1 : -1);
        // Spacing between cards narrows with distance. Past six slots each step adds 42, so
        // distance 8 sits at 512 before width scaling.
        double offset = dist switch { 0 => 0, 1 => 158, 2 => 220, 3 => 278, 4 => 332, 5 => 382, 6 => 428, int d => 428 + (d - 6) * 42 };
        double translateX = side * offset * wScale;
        // Horizontal scale of side cards: 0.74 at distance 1 and 0.632 at distance 7. From
        // distance 8 on it stays at the 0.62 floor.
        double scale = side == 0 ? 1.0 : Math.Max(0.62, 0.74 - (dist - 1) * 0.018);
        // Vertical scale of side cards: 0.93 at distance 1 and 0.762 at distance 7. It bottoms out
        // at 0.76 from distance 8.
        double surfaceScale = side == 0 ? 1.0 : Math.Max(0.76, 0.93 - (dist - 1) * 0.028);
        double skew = side == 0 ? 0 : (side < 0 ? -7.0 : 7.0) * wScale;
        // Moves shrunken cards down by half the height they lose. At distance 1 and full width
        // this is 112 × 0.07 = 7.84; the centre card gets 0.
        double translateY = 224.0 * wScale * 0.5 * (1.0 - surfaceScale);
        double shadeOpacity = dist switch { 0 => 0, 1 => 0.18, 2 => 0.38, 3 => 0.58, 4 => 0.74, 5 => 0.84, 6 => 0.90, _ => 0.94 };
        double reflectionOpacity = dist switch { 0 => 0.50, 1 => 0.40, 2 => 0.31, 3 => 0.23, 4 => 0.16, 5 => 0.11, _ => 0.07 };
        // Z-index falls by 10 per step (80 at the centre, 70 next to it), so nearer cards draw
        // over farther ones. It reaches 0 at distance 8.
        int rest = 80 - dist * 10;
        // Side cards come out narrower than they are tall, for example 0.74 by 0.93 at distance 1
        // and full width. Together with the ±7 skew, this makes each flank lean toward the centre.
        return (translateX, translateY, scale * wScale, surfaceScale * wScale, skew, shadeOpacity, reflectionOpacity, rest);
    }

    /// <summary>
    /// Key 0 holds the main track, keys 1..6 the tracks after it and keys -1..-6 the tracks before
    /// it. The dictionary is empty when no source has any track.
    /// </summary>
    private Dictionary<int, Track> GetCarouselSlots()
    {
        var slots = new Dictionary<int, Track>();

        var main = ViewModel.CurrentTrack;
        if (main == null)
        {
            // Without a current track, the first non-empty source supplies the main track: queue,
            // then upcoming wave, recent, new releases, all tracks.
            if (ViewModel.Queue.Count > 0) main = ViewModel.Queue[0];
            else if (ViewModel.WaveUpcomingTracks.Count > 0) main = ViewModel.WaveUpcomingTracks[0];
            else if (ViewModel.RecentlyPlayed.Count > 0) main = ViewModel.RecentlyPlayed[0];
            else if (ViewModel.NewReleases.Count > 0) main = ViewModel.NewReleases[0];
            else if (ViewModel.AllTracks.Count > 0) main = ViewModel.AllTracks[0];
        }
        if (main == null) return slots;
        slots[0] = main;

        // Stays -1 when the main track is not in the queue. In that case both sides are filled
        // only from the other sources.
        int currentIndex = -1;
        for (int i = 0; i < ViewModel.Queue.Count; i++)
        {
            if (ViewModel.Queue[i].Matches(main))
            {
                currentIndex = i;
                break;
            }
        }

        var forward = new List<Track>();
        if (currentIndex >= 0)
        {
            // Takes queue entries after the main track in order, skipping any that match the main
            // track or one already taken.
            for (int i = currentIndex + 1; i < ViewModel.Queue.Count && forward.Count < 6; i++)
            {
                var trk = ViewModel.Queue[i];
                if (!trk.Matches(main) && !forward.Any(x => x.Matches(trk)))
                    forward.Add(trk);
            }
        }

        if (ViewModel.IsWaveActive || forward.Count < 6)
        {
            foreach (var w in ViewModel.WaveUpcomingTracks)
            {
                if (forward.Count >= 6) break;
                if (!w.Matches(main) && !forward.Any(x => x.Matches(w)))
                    forward.Add(w);
            }
        }

        if (forward.Count < 6)
        {
            foreach (var trk in ViewModel.RecentlyPlayed
                         .Concat(ViewModel.NewReleases)
                         .Concat(ViewModel.AllTracks))
            {
                if (forward.Count >= 6) break;
                // Falls back to recent, then new releases, then all tracks until six forward
                // tracks are found.
                if (trk.Matches(main) || forward.Any(x => x.Matches(trk)) || slots.Values.Any(x => x.Matches(trk)))
                    continue;
                forward.Add(trk);
            }
        }

        for (int i = 0; i < forward.Count; i++)
            slots[i + 1] = forward[i];

        var backward = new List<Track>();
        // Walks the queue toward its start, so slot -1 is the entry right before the main track.
        // For queue [A, B, C, D] with main C, forward starts with D and backward gets B then A.
        if (currentIndex > 0)
        {
            for (int i = currentIndex - 1; i >= 0 && backward.Count < 6; i--)
            {
                var trk = ViewModel.Queue[i];
                if (!trk.Matches(main) && !backward.Any(x => x.Matches(trk))
                    && !forward.Any(x => x.Matches(trk)))
                    backward.Add(trk);
            }
        }

        // Tops up the left side from the library sources, excluding the main track and every track
        // already used on either side.
        foreach (var trk in ViewModel.RecentlyPlayed
                     .Concat(ViewModel.NewReleases)
                     .Concat(ViewModel.AllTracks))
        {
            if (backward.Count >= 6) break;
            if (trk.Matches(main) || backward.Any(x => x.Matches(trk))
                || forward.Any(x => x.Matches(trk))
                || slots.Values.Any(x => x.Matches(trk)))
                continue;
            backward.Add(trk);
        }

        for (int i = 0; i < backward.Count; i++)
            slots[-(i + 1)] = backward[i];

        return slots;
    }

    /// <summary>
    /// Each card has its own closure state and one timer, shared by enter and exit. The events only
    /// change the targets and restart the timer. The tick body comes from whichever event created
    /// the timer first. If enter created it, every tick zeroes the reflection; if exit created it,
    /// ticks zero it only while the scale is off 1.
    /// </summary>
    private static void SetupCardHover(Border hitArea, ScaleTransform surfaceScale,
        Border hoverShadeOverlay, WaveCardHolder holder)
    {
        DispatcherTimer? hoverTimer = null;
        double currentScale = 1, targetScale = 1, currentShade = 0, targetShade = 0;

        hitArea.PointerEntered += (_, _) =>
        {
            targetScale = 1.04;
            targetShade = 0.22;

            if (hoverTimer is null)
            {
                hoverTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                hoverTimer.Tick += (_, _) =>
                {
                    // Closes 15% of the gap every 16 ms. The scale gap 0.04 drops under 0.01 after
                    // 9 ticks, but the shade gap 0.22 needs 24 ticks, about 0.4 s, before the
                    // timer stops.
                    currentScale += (targetScale - currentScale) * 0.15;
                    currentShade += (targetShade - currentShade) * 0.15;

                    surfaceScale.ScaleX = Math.Clamp(currentScale, 0.4, 1.15);
                    surfaceScale.ScaleY = Math.Clamp(currentScale, 0.4, 1.15);
                    hoverShadeOverlay.Opacity = Math.Clamp(currentShade, 0.0, 1.0);

                    holder.Reflection.Opacity = 0;

                    // Snaps to the target so the next hover starts from exact values, and stops
                    // ticking until another pointer event restarts it.
                    if (Math.Abs(targetScale - currentScale) < 0.01
                        && Math.Abs(targetShade - currentShade) < 0.005)
                    {
                        currentScale = targetScale;
                        currentShade = targetShade;
                        hoverTimer?.Stop();
                    }
                };
            }
            hoverTimer.Start();
        };

        hitArea.PointerExited += (_, _) =>
        {
            targetScale = 1.0;
            targetShade = 0.0;

            if (hoverTimer is null)
            {
                hoverTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                hoverTimer.Tick += (_, _) =>
                {
                    currentScale += (targetScale - currentScale) * 0.15;
                    currentShade += (targetShade - currentShade) * 0.15;

                    surfaceScale.ScaleX = Math.Clamp(currentScale, 0.4, 1.15);
                    surfaceScale.ScaleY = Math.Clamp(currentScale, 0.4, 1.15);
                    hoverShadeOverlay.Opacity = Math.Clamp(currentShade, 0.0, 1.0);

                    // The reflection is hidden while the surface is scaled. Nothing in this
                    // handler makes it visible again.
                    if (Math.Abs(surfaceScale.ScaleX - 1) > 0.001)
                        holder.Reflection.Opacity = 0;

                    if (Math.Abs(targetScale - currentScale) < 0.01
                        && Math.Abs(targetShade - currentShade) < 0.005)
                    {
                        currentScale = targetScale;
                        currentShade = targetShade;
                        hoverTimer?.Stop();
                    }
                };
            }
            hoverTimer.Start();
        };
    }

    /// <summary>
    /// Builds a card posed for initialSlot, registers hover and tap handling, and stores the
    /// returned holder in the card's Tag.
    /// </summary>
    private WaveCardHolder CreateWaveCoverCard(Track track, int initialSlot)
    {
        const double sz = 224;
        const double reflectionHeight = 100;
        const double corner = 14;

        var pose = GetSlotTransform(initialSlot);

        var img = Services.CoverCacheService.NewCover(
            track.CoverUrl, (int)sz, Microsoft.UI.Xaml.Media.Stretch.UniformToFill, true);
        img.Width = img.Height = sz;
        img.Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill;

        var shadeOverlay = new Border
        {
            Width = sz,
            Height = sz,
            CornerRadius = new CornerRadius(corner),
            Background = new SolidColorBrush(Colors.Black),
            Opacity = pose.shade,
            IsHitTestVisible = false
        };

        var hoverShadeOverlay = new Border
        {
            Width = sz,
            Height = sz,
            CornerRadius = new CornerRadius(corner),
            Background = new SolidColorBrush(Colors.Black),
            Opacity = 0,
            IsHitTestVisible = false
        };

        // The equalizer badge shows only on a centre card whose track Id equals the current
        // track's while playback is on.
        var eqBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12, 0, 0, 12),
            Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)170, 0, 0, 0)),
            CornerRadius = new CornerRadius(6),
            Visibility = (initialSlot == 0 && ViewModel.IsPlaying
                          && ViewModel.CurrentTrack?.Id == track.Id)
                ? Visibility.Visible : Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2.5,
                Children =
                {
                    new Border { Width = 2.5, Height = 9,  Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(1.2) },
                    new Border { Width = 2.5, Height = 14, Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(1.2) },
                    new Border { Width = 2.5, Height = 7,  Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(1.2) },
                }
            }
        };

        // Centring the transform makes the hover zoom grow from the middle of the cover.
        var surfaceScale = new ScaleTransform
        {
            CenterX = sz * 0.5,
            CenterY = sz * 0.5,
        };

        var cover = new Grid
        {
            Children = { img, shadeOverlay, hoverShadeOverlay, eqBadge }
        };
        TrackFormatBadge.AddFlac(cover, track);
        TrackFormatBadge.AddAi(cover, track, false);

        // The centre card gets a brighter border (alpha 32 instead of 16).
        var surface = new Border
        {
            Width = sz,
            Height = sz,
            CornerRadius = new CornerRadius(corner),
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(initialSlot == 0 ? 32 : 16), 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x14, 0x14, 0x18)),
            RenderTransform = surfaceScale,
            Child = cover
        };

        var topEdge = new Border
        {
            Width = sz - 4,
            Height = 1,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)0, 255, 255, 255)),
            Margin = new Thickness(0, sz - 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };

        var bottomFade = new Border
        {
            Width = sz - 12,
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(110, 0, 0, 0)),
            Margin = new Thickness(0, sz - 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };

        var reflection = CoverReflection.Create(img, sz, reflectionHeight, corner);
        // The reflection starts sz + 1 below the card top, so this centre lies at about the
        // surface's middle rather than the reflection's own.
        var reflectionScale = new ScaleTransform { CenterX = sz * 0.5, CenterY = -(sz * 0.5) };
        reflection.RenderTransform = reflectionScale;
        reflection.Margin = new Thickness(0, sz + 1, 0, 0);
        reflection.Opacity = pose.reflectionOpacity;

        var transform = new CompositeTransform
        {
            TranslateX = pose.translateX,
            TranslateY = pose.translateY,
            ScaleX = pose.scaleX,
            ScaleY = pose.scaleY,
            SkewY = pose.skew,
            CenterX = sz * 0.5,
            CenterY = sz * 0.5
        };

        var hitArea = new Border
        {
            Width = sz,
            Height = sz,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Colors.Transparent)
        };

        // Tall enough for the cover, the reflection and a small gap: 224 + 100 + 2 = 326.
        var card = new Grid
        {
            Width = sz,
            Height = sz + reflectionHeight + 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = transform,
            Opacity = 1
        };
        Canvas.SetZIndex(card, pose.rest);
        // The hit area is added after the surface, so it is above it and receives the pointer. The
        // overlays inside the cover are not hit-testable.
        card.Children.Add(bottomFade);
        card.Children.Add(topEdge);
        card.Children.Add(surface);
        card.Children.Add(hitArea);
        card.Children.Add(reflection);

        var holder = new WaveCardHolder
        {
            Track = track,
            Card = card,
            Surface = surface,
            SurfaceScale = surfaceScale,
            Transform = transform,
            ShadeOverlay = shadeOverlay,
            HoverShadeOverlay = hoverShadeOverlay,
            Reflection = reflection,
            ReflectionScale = reflectionScale,
            EqBadge = eqBadge,
            CurrentSlot = initialSlot
        };
        card.Tag = holder;

        SetupCardHover(hitArea, surfaceScale, hoverShadeOverlay, holder);

        // Marks the tap handled. Tapping the current track's card toggles playback instead of
        // restarting it.
        hitArea.Tapped += (_, e) =>
        {
            e.Handled = true;
            if (ViewModel.CurrentTrack?.Id == holder.Track.Id)
            {
                ViewModel.TogglePlay();
                return;
            }

            // The slots are rebuilt at tap time and ordered by key. The queue therefore runs from
            // the farthest left track through the main track to the farthest right one.
            var fullQueue = GetCarouselSlots()
                .OrderBy(slot => slot.Key)
                .Select(slot => slot.Value);

            ViewModel.PlayWaveCard(holder.Track, fullQueue);
        };

        return holder;
    }
}
