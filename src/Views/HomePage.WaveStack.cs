/*
 * Drives the home page's wave cover carousel and a few related home-feed views. RefreshWaveStack
 * compares the slot-to-track map from GetCarouselSlots with `_activeCards`. Cards whose track Id
 * still appears are kept, new tracks get new cards, and leftover cards go to `_exitingCards`. One
 * CompositionTarget.Rendering handler then eases every card between slot transforms.
 * QueueWaveStackRefresh coalesces requests through an interlocked flag, so only one dispatcher
 * refresh is pending at a time. The rest loads the releases row, highlights the playing track card
 * and builds looping equalizer storyboards through the Kf helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using Windows.Foundation;
using Windows.UI;

namespace SoundyNative.Views;

public sealed partial class HomePage : Page
{
    void RefreshWaveStack()
    {
        // Refreshing is skipped while the page is inactive or the artist card is open;
        // QueueWaveStackRefresh checks the same two conditions.
        if (!_isPageActive || ViewModel.IsArtistCardOpen) return;

        if (WaveCarouselHost is null) return;

        // Keys are signed slot offsets: slot 0 is the center card, and negative and positive keys
        // lie on either side of it, as the code below uses them.
        var slots = GetCarouselSlots();

        // With an empty map, any running swap is stopped, all cards are dropped and the empty
        // state is shown. The placeholder text is English only when the language is "EN"; any
        // other value gets the other strings.
        if (slots.Count == 0)
        {
            CancelCarouselAnimation();
            WaveCarouselHost.Children.Clear();
            _activeCards.Clear();
            WaveEmptyState.Visibility = Visibility.Visible;
            BtnWaveHeroPlay.Visibility = Visibility.Collapsed;
            WaveNowTitle.Text = LocalizationService.CurrentLanguage == "EN" ? "My wave" : "Моя волна";
            WaveNowArtist.Text = "Soundy";
            WaveCounterText.Text = LocalizationService.CurrentLanguage == "EN" ? "Queue" : "Очередь";
            return;
        }

        WaveEmptyState.Visibility = Visibility.Collapsed;

        // Update hero text to match current center card
        var centerTrack = slots.TryGetValue(0, out var ct) ? ct : slots.Values.FirstOrDefault();
        if (centerTrack != null)
        {
            WaveNowTitle.Text = centerTrack.Title;
            WaveNowArtist.Text = centerTrack.Artist;
        }
        UpdateWavePlayState();

        // The stack counts as current when the counts match and every slot already has a card at
        // that slot with a matching track. In that case cards are only snapped to freshly computed
        // transforms, with no animation.
        var stackIsCurrent = _activeCards.Count == slots.Count &&
                             slots.All(slot => _activeCards.Any(card => card.CurrentSlot == slot.Key && card.Track.Matches(slot.Value)));
        if (stackIsCurrent)
        {
            ReflowWaveStackToAvailableWidth();
            return;
        }

        // centerMovement is the sign of the slot the new center track held before. For example,
        // old slot 2 gives +1: the stack shifts toward negative, new cards enter from the positive
        // side and leaving cards move one slot toward negative.
        var centerMovement = 0;
        if (centerTrack != null)
        {
            var oldCenter = _activeCards.FirstOrDefault(c => c.Track.Matches(centerTrack));
            if (oldCenter != null) centerMovement = Math.Sign(oldCenter.CurrentSlot);
        }

        // oldCards is a copy so that matched cards can be removed from it; whatever remains after
        // the loop has no slot in the new map and becomes a disappearing card.
        var oldCards = _activeCards.ToList();
        var keptByTrack = new Dictionary<int, WaveCardHolder>();
        var unmatchedNewTracks = new List<KeyValuePair<int, Track>>();

        foreach (var kvp in slots)
        {
            var slot = kvp.Key;
            var track = kvp.Value;
            // Matching here is by Track.Id, and each old card is claimed at most once. If two
            // slots carry the same Id, the first keeps the old card and the second gets a new
            // card.
            var oldCard = oldCards.FirstOrDefault(c => c.Track.Id == track.Id);
            if (oldCard != null)
            {
                keptByTrack[slot] = oldCard;
                oldCards.Remove(oldCard);
            }
            else
            {
                unmatchedNewTracks.Add(kvp);
            }
        }

        var disappearingCards = oldCards;
        // Any swap in progress is stopped before the new one is built; kept cards below take their
        // start values from their transforms as they stand after this call.
        CancelCarouselAnimation();

        // On the first build there are no previous cards, so every card is placed directly at its
        // slot transform and the method returns without animating.
        if (_activeCards.Count == 0)
        {
            WaveCarouselHost.Children.Clear();
            foreach (var kvp in slots)
            {
                int slot = kvp.Key;
                Track track = kvp.Value;

                var holder = CreateWaveCoverCard(track, slot);
                var transform = GetSlotTransform(slot);
                holder.Transform.TranslateX = transform.translateX;
                holder.Transform.TranslateY = transform.translateY;
                holder.Transform.ScaleX = transform.scaleX;
                holder.Transform.ScaleY = transform.scaleY;
                holder.Transform.SkewY = transform.skew;
                holder.ShadeOverlay.Opacity = transform.shade;
                holder.Reflection.Opacity = transform.reflectionOpacity;
                holder.Card.Opacity = 1;
                Canvas.SetZIndex(holder.Card, transform.rest);
                WaveCarouselHost.Children.Add(holder.Card);
                _activeCards.Add(holder);
            }
            return;
        }

        var animList = new List<WaveCardHolder>();

        // Move kept cards
        foreach (var kvp in keptByTrack)
        {
            int newSlot = kvp.Key;
            var holder = kvp.Value;
            int oldSlot = holder.CurrentSlot;
            holder.CurrentSlot = newSlot;

            var trans = GetSlotTransform(newSlot);
            
            // A card moving into the center gets z-index 120 at once so it draws above the rest
            // during the swap. Other cards only have their z-index raised, never lowered,
            // mid-swap; the final frame applies each slot's rest value.
            if (newSlot == 0) Canvas.SetZIndex(holder.Card, 120);
            else if (oldSlot != 0 && trans.rest > Canvas.GetZIndex(holder.Card)) Canvas.SetZIndex(holder.Card, trans.rest);

            holder.StartX = holder.Transform.TranslateX;
            holder.TargetX = trans.translateX;
            holder.StartY = holder.Transform.TranslateY;
            holder.TargetY = trans.translateY;
            holder.StartScaleX = holder.Transform.ScaleX;
            holder.TargetScaleX = trans.scaleX;
            holder.StartScaleY = holder.Transform.ScaleY;
            holder.TargetScaleY = trans.scaleY;
            holder.StartSkewY = holder.Transform.SkewY;
            holder.TargetSkewY = trans.skew;
            holder.StartShade = holder.ShadeOverlay.Opacity;
            holder.TargetShade = trans.shade;
            holder.StartReflection = holder.Reflection.Opacity;
            holder.TargetReflection = trans.reflectionOpacity;
            // Kept cards stay fully opaque; only their transform, shade and reflection move.
            holder.StartOpacity = 1;
            holder.TargetOpacity = 1;

            // The center card's border is white at alpha 32, the others at alpha 16.
            holder.Surface.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(newSlot == 0 ? 32 : 16), 255, 255, 255));
            // The EQ badge shows only on the center card, and only while playing with that card's
            // track current.
            if (holder.EqBadge is not null) holder.EqBadge.Visibility = newSlot == 0 && ViewModel.IsPlaying && ViewModel.CurrentTrack?.Id == holder.Track.Id ? Visibility.Visible : Visibility.Collapsed;

            animList.Add(holder);
        }

        // Create new cards
        var newCardsList = new List<WaveCardHolder>();
        foreach (var kvp in unmatchedNewTracks)
        {
            int targetSlot = kvp.Key;
            Track track = kvp.Value;

            // A new card starts one slot beyond its target on the side the stack comes from,
            // capped at ±7. With centerMovement +1, target 3 starts at 4. With 0, positive targets
            // enter from the +1 side and negative ones from the −1 side.
            int incomingSlot = centerMovement switch
            {
                > 0 => Math.Min(7, targetSlot + 1),
                < 0 => Math.Max(-7, targetSlot - 1),
                _ => targetSlot >= 0 ? Math.Min(7, targetSlot + 1) : Math.Max(-7, targetSlot - 1)
            };
            // When the cap leaves start equal to target, the start is pushed one past it, so
            // target 7 starts at 8 and target −7 at −8; GetSlotTransform is then called with ±8.
            if (incomingSlot == targetSlot) incomingSlot = targetSlot + (targetSlot >= 0 ? 1 : -1);

            var card = CreateWaveCoverCard(track, incomingSlot);
            var start = GetSlotTransform(incomingSlot);
            var target = GetSlotTransform(targetSlot);

            card.CurrentSlot = targetSlot;
            card.Transform.TranslateX = start.translateX;
            card.Transform.TranslateY = start.translateY;
            card.Transform.ScaleX = start.scaleX;
            card.Transform.ScaleY = start.scaleY;
            card.Transform.SkewY = start.skew;
            card.ShadeOverlay.Opacity = start.shade;
            card.Reflection.Opacity = start.reflectionOpacity;
            // New cards begin at 0.96 opacity and ease to 1, a slight fade-in.
            card.Card.Opacity = 0.96;
            // The z-index is set to the target rest value from the first frame, so a new card
            // layers as it will when settled.
            Canvas.SetZIndex(card.Card, target.rest);

            card.StartX = start.translateX;
            card.TargetX = target.translateX;
            card.StartY = start.translateY;
            card.TargetY = target.translateY;
            card.StartScaleX = start.scaleX;
            card.TargetScaleX = target.scaleX;
            card.StartScaleY = start.scaleY;
            card.TargetScaleY = target.scaleY;
            card.StartSkewY = start.skew;
            card.TargetSkewY = target.skew;
            card.StartShade = start.shade;
            card.TargetShade = target.shade;
            card.StartReflection = start.reflectionOpacity;
            card.TargetReflection = target.reflectionOpacity;
            card.StartOpacity = 0.96;
            card.TargetOpacity = 1;

            WaveCarouselHost.Children.Add(card.Card);
            newCardsList.Add(card);
            animList.Add(card);
        }

        // Disappear disappearing cards
        foreach (var card in disappearingCards)
        {
            // A leaving card heads one slot in the stack's direction of travel, or away from
            // center when centerMovement is 0, clamped to ±7. For example, movement +1 moves a
            // card at −3 to −4.
            int outgoingSlot = centerMovement switch
            {
                > 0 => card.CurrentSlot - 1,
                < 0 => card.CurrentSlot + 1,
                _ => card.CurrentSlot + (card.CurrentSlot >= 0 ? 1 : -1)
            };

            var target = GetSlotTransform(Math.Clamp(outgoingSlot, -7, 7));

            card.StartX = card.Transform.TranslateX;
            card.TargetX = target.translateX;
            card.StartY = card.Transform.TranslateY;
            card.TargetY = target.translateY;
            card.StartScaleX = card.Transform.ScaleX;
            card.TargetScaleX = target.scaleX;
            card.StartScaleY = card.Transform.ScaleY;
            card.TargetScaleY = target.scaleY;
            card.StartSkewY = card.Transform.SkewY;
            card.TargetSkewY = target.skew;
            card.StartShade = card.ShadeOverlay.Opacity;
            card.TargetShade = target.shade;
            card.StartReflection = card.Reflection.Opacity;
            card.TargetReflection = target.reflectionOpacity;
            card.StartOpacity = 1;
            // Exiting cards fade to 0.72 and are tracked in `_exitingCards`; they are not removed
            // from WaveCarouselHost here.
            card.TargetOpacity = 0.72;

            _exitingCards.Add(card);
            animList.Add(card);
        }

        // From here `_activeCards` holds only kept and new cards; exiting cards are reached only
        // through animList and `_exitingCards`.
        _activeCards.Clear();
        _activeCards.AddRange(keptByTrack.Values);
        _activeCards.AddRange(newCardsList);

        // Progress is measured in Stopwatch ticks, so the swap takes 0.46 seconds of real time
        // regardless of frame rate.
        var startTimestamp = Stopwatch.GetTimestamp();
        var freq = (double)Stopwatch.Frequency;

        _swapRenderHandler = (_, __) =>
        {
            var elapsed = (Stopwatch.GetTimestamp() - startTimestamp) / freq;
            // t is capped at 1 so the last frame lands exactly on the targets. For example, 0.23 s
            // elapsed gives t = 0.5 before easing.
            var t = Math.Min(1, elapsed / 0.46);
            var ease = EaseOutCubic(t);

            foreach (var m in animList)
            {
                m.Transform.TranslateX = m.StartX + (m.TargetX - m.StartX) * ease;
                m.Transform.TranslateY = m.StartY + (m.TargetY - m.StartY) * ease;
                m.Transform.ScaleX = m.StartScaleX + (m.TargetScaleX - m.StartScaleX) * ease;
                m.Transform.ScaleY = m.StartScaleY + (m.TargetScaleY - m.StartScaleY) * ease;
                m.Transform.SkewY = m.StartSkewY + (m.TargetSkewY - m.StartSkewY) * ease;
                m.ShadeOverlay.Opacity = m.StartShade + (m.TargetShade - m.StartShade) * ease;
                m.Reflection.Opacity = m.StartReflection + (m.TargetReflection - m.StartReflection) * ease;
                m.Card.Opacity = m.StartOpacity + (m.TargetOpacity - m.StartOpacity) * ease;
            }

            // When done, the handler is detached and each active card is snapped to its slot's
            // rest z-index and transform. This also clears the temporary 120 on the center card.
            if (t >= 1)
            {
                CancelCarouselAnimation();
                foreach (var card in _activeCards)
                {
                    var final = GetSlotTransform(card.CurrentSlot);
                    card.Transform.TranslateX = final.translateX;
                    card.Transform.TranslateY = final.translateY;
                    card.Transform.ScaleX = final.scaleX;
                    card.Transform.ScaleY = final.scaleY;
                    card.Transform.SkewY = final.skew;
                    card.ShadeOverlay.Opacity = final.shade;
                    card.Card.Opacity = 1;
                    Canvas.SetZIndex(card.Card, final.rest);
                }
            }
        };

        CompositionTarget.Rendering += _swapRenderHandler;
    }


    /// <summary>
    /// Snaps every active card to the transform its current slot yields, after cancelling any
    /// running swap, without animating.
    /// </summary>
    void ReflowWaveStackToAvailableWidth()
    {
        CancelCarouselAnimation();
        foreach (var card in _activeCards)
        {
            var transform = GetSlotTransform(card.CurrentSlot);
            card.Transform.TranslateX = transform.translateX;
            card.Transform.TranslateY = transform.translateY;
            card.Transform.ScaleX = transform.scaleX;
            card.Transform.ScaleY = transform.scaleY;
            card.Transform.SkewY = transform.skew;
            card.ShadeOverlay.Opacity = transform.shade;
            card.Reflection.Opacity = transform.reflectionOpacity;
            card.Card.Opacity = 1;
            Canvas.SetZIndex(card.Card, transform.rest);
        }
    }

    void QueueWaveStackRefresh()
    {
        // Interlocked.Exchange sets the flag and returns early if it was already 1, so repeated
        // calls before the dispatcher runs collapse into one refresh.
        if (!_isPageActive || ViewModel.IsArtistCardOpen || Interlocked.Exchange(ref _waveStackRefreshQueued, 1) != 0) return;
        // If enqueueing fails, the flag is reset; otherwise every later request would be dropped.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before refreshing, so a request raised during RefreshWaveStack
            // queues another. The page conditions are checked again because they may change while
            // queued.
            Interlocked.Exchange(ref _waveStackRefreshQueued, 0);
            if (_isPageActive && !ViewModel.IsArtistCardOpen) RefreshWaveStack();
        }))
            Interlocked.Exchange(ref _waveStackRefreshQueued, 0);
    }

    Task LoadTrendingReleasesAsync()
    {
        // The loading panel is hidden and the scroll viewer shown before loading starts. The row
        // is filled by LoadLiveRowAsync under the "releases" key, unranked, labelled by
        // HomeFeedService.ReleaseLabel.
        ReleasesLoadingPanel.Visibility = Visibility.Collapsed;
        ReleasesScrollViewer.Visibility = Visibility.Visible;
        return LoadLiveRowAsync(ReleasesContainer, "releases", HomeFeedService.GetReleasesAsync,
            ranked: false, HomeFeedService.ReleaseLabel);
    }

    async void RefreshReleases_Click(object sender, RoutedEventArgs e)
    {
        _liveRows.Remove(ReleasesContainer);
        await LoadTrendingReleasesAsync();
    }

    void UpdateTrackCardsPlayingState()
    {
        var cur = ViewModel.CurrentTrack;
        bool playing = ViewModel.IsPlaying;
        var accent = ThemeService.IsPink ? _brAccentPink : _brAccent;

        foreach (var b in _trackCardBindings)
        {
            bool isCurrent = cur is not null && b.Track.Matches(cur);
            // A binding is skipped when its applied state already matches. A non-current card
            // ignores the playing flag, so toggling play or pause only touches the current track's
            // card.
            if (b.StateInit && b.AppliedCurrent == isCurrent && (!isCurrent || b.AppliedPlaying == playing))
                continue;

            if (isCurrent)
            {
                // Green/pink overlay + EQ bars.
                b.TitleText.Foreground = accent;
                b.BorderOverlay.BorderBrush = accent;
                b.BorderOverlay.BorderThickness = _thick;
                b.EqOverlay.Visibility = Visibility.Visible;
                b.EqOverlay.Opacity = 1;
                if (playing)
                {
                    // Storyboard Begin, Pause and Stop errors are swallowed so one card's failure
                    // does not stop the loop.
                    try
                    {
                        b.EqSb?.Begin();
                    }
                    catch { }
                }
                else
                {
                    try { b.EqSb?.Pause(); } catch { }
                }
            }
            else
            {
                b.TitleText.Foreground = _brWhite;
                b.BorderOverlay.BorderBrush = _brDefaultBorder;
                b.BorderOverlay.BorderThickness = _thin;
                b.EqOverlay.Visibility = Visibility.Collapsed;
                b.EqOverlay.Opacity = 0;
                try { b.EqSb?.Stop(); } catch { }
            }

            b.AppliedCurrent = isCurrent;
            // AppliedPlaying is recorded as true only for the current card, which keeps the skip
            // check above consistent.
            b.AppliedPlaying = isCurrent && playing;
            b.StateInit = true;
        }
    }

    static Storyboard CreateEqualizerStoryboard(ScaleTransform s1, ScaleTransform s2, ScaleTransform s3, ScaleTransform s4)
    {
        // Each bar animates ScaleY to its own height and auto-reverses after a staggered delay.
        // One child lasts delay + 2×ms, so the loop repeats every 760 ms (40 + 2×360, the longest,
        // for s3).
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        void K(ScaleTransform st, double to, int ms, int delay) => Kf(sb, st, "ScaleY", to, ms, delay);
        K(s1, 0.95, 320, 0);
        K(s2, 0.30, 280, 80);
        K(s3, 0.90, 360, 40);
        K(s4, 0.40, 260, 120);
        return sb;
    }

    static void Kf(Storyboard sb, DependencyObject target, string property, double to, int ms, int delay)
    {
        // No From is set, so each animation starts from the property's current value.
        // EnableDependentAnimation lets the animation run even where WinUI treats it as a
        // UI-thread (dependent) animation, which it would otherwise skip.
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            BeginTime = TimeSpan.FromMilliseconds(delay),
            AutoReverse = true,
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        sb.Children.Add(animation);
    }
}
