/*
 * Drives the artist page overlay in the main window and tints the fullscreen volume controls from
 * a cover color. A click on an artist credit goes to OpenArtistLink, which opens one artist's page
 * directly or offers a menu when the credit lists several names. ShowArtistCard resets every page
 * section, keeps a back trail of visited artists, and starts an asynchronous load tagged with a
 * generation number. The entrance and exit animations share _artistTransitionVersion, so a
 * storyboard that finishes late cannot undo a newer open or close. Back navigation pops the trail,
 * or closes the page when only one entry is left.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{

    // Keep cover-derived UI highlights in the fullscreen volume readout.
    void ApplyFullscreenVolumeAccent(Color color)
    {
        // The filled part keeps the cover's RGB at alpha 0xEB, while the rail uses the lower alpha
        // 0x78, so the filled portion stands out against the unfilled track.
        var vibrant = Color.FromArgb(0xEB, color.R, color.G, color.B);
        var trackRail = Color.FromArgb(0x78, color.R, color.G, color.B);
        if (FsVolumeSlider != null)
        {
            // The resource keys are overridden for the normal, pointer-over and pressed states, so
            // the fill keeps the cover color while the user hovers or drags.
            FsVolumeSlider.Resources["SliderTrackValueFill"] = new SolidColorBrush(vibrant);
            FsVolumeSlider.Resources["SliderTrackValueFillPointerOver"] = new SolidColorBrush(vibrant);
            FsVolumeSlider.Resources["SliderTrackValueFillPressed"] = new SolidColorBrush(vibrant);
            FsVolumeSlider.Resources["SliderTrackFill"] = new SolidColorBrush(trackRail);
            FsVolumeSlider.Resources["SliderTrackFillPointerOver"] = new SolidColorBrush(trackRail);
            FsVolumeSlider.Resources["SliderTrackFillPressed"] = new SolidColorBrush(trackRail);
        }
        if (FsVolumeTrackRail != null)
            FsVolumeTrackRail.Background = new SolidColorBrush(trackRail);
        if (FsVolumeLevelBar != null)
            FsVolumeLevelBar.Background = new SolidColorBrush(vibrant);
    }

    // Apply cover color coherently across theme and player controls.
    void ApplyCoverColor(Color vibrantColor)
    {
        // The volume accent and the ambient theme color are set first, and ApplyBackgroundSettings
        // runs last, after the new ambient color is in place.
        ApplyFullscreenVolumeAccent(vibrantColor);
        ThemeService.SetAmbientColor(vibrantColor);

        ApplyBackgroundSettings();
    }

    public void ShowOnboardingTip(string tipKey, string message)
    {
        // Only collapses the tip badge when that control exists.
        if (OnboardingTipBadge != null)
        {
            OnboardingTipBadge.Visibility = Visibility.Collapsed;
        }
    }

    private void PlayerArtist_Click(object sender, RoutedEventArgs e)
    {
        // The sender may not be a FrameworkElement. If no credit text is found under it, or the
        // text is blank, the current track's artist is used instead.
        var origin = sender as FrameworkElement;
        var artistCredit = origin == null ? null : FindArtistCreditText(origin)?.Text;
        if (string.IsNullOrWhiteSpace(artistCredit)) artistCredit = _vm.CurrentTrack?.Artist;
        OpenArtistLink(artistCredit, origin);
    }

    static TextBlock? FindArtistCreditText(DependencyObject root)
    {
        // Depth-first search in visual child order. It returns the root itself if it is a
        // TextBlock, otherwise the first TextBlock found below it, or null when the subtree has
        // none.
        if (root is TextBlock self) return self;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindArtistCreditText(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    public void OpenArtistLink(string? artistCredit, FrameworkElement? anchor = null)
    {
        // An empty split result does nothing. With one name, or with no anchor to place a menu on,
        // the first name opens directly, so a multi-artist credit without an anchor only reaches
        // its first artist.
        var artists = ArtistNames.Split(artistCredit);
        if (artists.Count == 0) return;
        if (artists.Count == 1 || anchor == null)
        {
            ShowArtistCard(artists[0]);
            return;
        }

        // Each name gets its own menu item. The foreach variable is fresh on each pass, so every
        // Click lambda opens the name it was built for.
        var menu = new SoundyNative.Controls.SoundyContextMenu { Placement = FlyoutPlacementMode.Top };
        foreach (var name in artists)
        {
            var item = new SoundyNative.Controls.SoundyContextMenuItem
            {
                Text = name,
                Icon = TrackContextMenuService.MenuIcon(SoundyNative.Controls.SfSymbol.Person, false)
            };
            item.Click += (_, _) => ShowArtistCard(name);
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }

    // Russian noun pluralisation keyed on the last digits: 1 альбом, 3 альбома,
    // 5 альбомов (with the 11–14 exception).
    static string RuPlural(int n, string one, string few, string many)
    {
        // Worked examples: 21 gives m10 1 and m100 21, so "one"; 3 gives "few"; 12 gives m100 12,
        // so "many"; 112 is also "many". A negative n has a negative remainder and falls through
        // to "many".
        var m10 = n % 10;
        var m100 = n % 100;
        if (m10 == 1 && m100 != 11) return one;
        if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) return few;
        return many;
    }

    static TranslateTransform EnsureTranslateTransform(UIElement element)
        => element.RenderTransform as TranslateTransform ?? (TranslateTransform)(element.RenderTransform = new TranslateTransform());

    void AnimateArtistPageEntrance(UIElement? element, double startX = 0, double startY = 16)
    {
        if (element == null) return;
        // Stopping both storyboards and bumping the version makes any earlier Completed handler
        // see a mismatched version and leave the element alone.
        _artistPageExit?.Stop();
        _artistPageTransition?.Stop();
        _artistPageExit = null;
        var version = ++_artistTransitionVersion;
        var translate = EnsureTranslateTransform(element);
        // With animations turned off, the element jumps straight to its final visible state, and
        // no storyboard is kept.
        if (SettingsService.Settings.VisualEffectsAnimations == "Off")
        {
            element.Opacity = 1;
            translate.X = 0;
            translate.Y = 0;
            _artistPageTransition = null;
            return;
        }
        // The start values are set before Begin so the element does not show for a frame at its
        // final position.
        element.Opacity = 0;
        translate.X = startX;
        translate.Y = startY;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var storyboard = new Storyboard();

        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(220)),
            EasingFunction = ease,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);

        // Only X/Y render transform, no layout transform.
        if (Math.Abs(startX) > 0.1)
        {
            // An axis slides only when its offset is larger than 0.1 in magnitude. ShowArtistCard
            // passes startX 28 and startY 0, so only a 250 ms X slide runs alongside the 220 ms
            // fade.
            var slideX = new DoubleAnimation
            {
                From = startX,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(250)),
                EasingFunction = ease,
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(slideX, translate);
            Storyboard.SetTargetProperty(slideX, "X");
            storyboard.Children.Add(slideX);
        }
        if (Math.Abs(startY) > 0.1)
        {
            var slideY = new DoubleAnimation
            {
                From = startY,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(250)),
                EasingFunction = ease,
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(slideY, translate);
            Storyboard.SetTargetProperty(slideY, "Y");
            storyboard.Children.Add(slideY);
        }

        // On completion the final values are pinned, but only if no newer transition has started
        // since this storyboard was built.
        storyboard.Completed += (_, _) =>
        {
            if (version != _artistTransitionVersion) return;
            element.Opacity = 1;
            translate.X = 0;
            translate.Y = 0;
            _artistPageTransition = null;
        };
        _artistPageTransition = storyboard;
        storyboard.Begin();
    }

    void FinishArtistPageClose(int version)
    {
        // Skipped when a newer transition has started or the page has been reopened. Otherwise it
        // hides the overlay and restores opacity and translation on both the overlay and the page
        // scroll, so the next open starts from a clean state.
        if (version != _artistTransitionVersion || _vm.IsArtistCardOpen) return;
        StopArtistAvatarVideo();
        ArtistCardOverlay.Visibility = Visibility.Collapsed;
        ArtistCardOverlay.Opacity = 1;
        var overlayTranslate = EnsureTranslateTransform(ArtistCardOverlay);
        overlayTranslate.X = overlayTranslate.Y = 0;
        ArtistPageScroll.Opacity = 1;
        var pageTranslate = EnsureTranslateTransform(ArtistPageScroll);
        pageTranslate.X = pageTranslate.Y = 0;
        _artistPageExit = null;
    }

    void AnimateArtistPageExit()
    {
        // Cancels any running entrance and takes a new version, so the entrance's Completed
        // handler can no longer reset the overlay mid-exit.
        _artistPageTransition?.Stop();
        _artistPageTransition = null;
        _artistPageExit?.Stop();
        var version = ++_artistTransitionVersion;
        var translate = EnsureTranslateTransform(ArtistCardOverlay);
        if (SettingsService.Settings.VisualEffectsAnimations == "Off")
        {
            FinishArtistPageClose(version);
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var storyboard = new Storyboard();
        // The fade starts from the overlay's current opacity, so an exit during a half-finished
        // entrance continues from where that entrance stopped. The overlay then slides 18 to the
        // right over 190 ms while it fades over 170 ms.
        var fade = new DoubleAnimation
        {
            From = ArtistCardOverlay.Opacity,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(170)),
            EasingFunction = ease,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(fade, ArtistCardOverlay);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);

        var slide = new DoubleAnimation
        {
            From = translate.X,
            To = 18,
            Duration = new Duration(TimeSpan.FromMilliseconds(190)),
            EasingFunction = ease,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(slide, translate);
        Storyboard.SetTargetProperty(slide, "X");
        storyboard.Children.Add(slide);

        // The captured version lets FinishArtistPageClose ignore this completion if the page was
        // reopened meanwhile.
        storyboard.Completed += (_, _) => FinishArtistPageClose(version);
        _artistPageExit = storyboard;
        storyboard.Begin();
    }

    public void ShowArtistCard(string artistName) => ShowArtistCard(artistName, addToTrail: true);

    void ShowArtistCard(string artistName, bool addToTrail)
    {
        App.AppLog($"Artist profile: begin {artistName}");
        // Only the first name of a credit is used, so a combined credit opens its first artist.
        var resolvedArtistName = ArtistNames.Split(artistName).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(resolvedArtistName)) return;

        // True when the page is already open, which means one artist page is being replaced by
        // another rather than opened from closed.
        var transitionFromCloseState = ArtistCardOverlay.Visibility == Visibility.Visible && _vm.IsArtistCardOpen;
        _artistPageExit?.Stop();
        _artistPageTransition?.Stop();
        _artistPageExit = null;

        // Opened while the page is closed: start a new trail.
        if (!transitionFromCloseState)
            _artistTrail.Clear();
        // The name is appended unless it matches the last entry, ignoring case. Back navigation
        // passes addToTrail false, so the entry it returns to is not added again.
        if (addToTrail && (_artistTrail.Count == 0 || !_artistTrail[^1].Equals(resolvedArtistName, StringComparison.OrdinalIgnoreCase)))
            _artistTrail.Add(resolvedArtistName);

        // An artist missing from the library gets a placeholder Artist with an empty bio.
        _vm.CurrentSelectedArtist = _vm.Artists.FirstOrDefault(a => a.Name.Equals(resolvedArtistName, StringComparison.OrdinalIgnoreCase))
            ?? new Artist { Name = resolvedArtistName, Bio = "" };
        // When the followed list is null, ??= creates it and stores it in the settings before the
        // lookup.
        var followed = SettingsService.Settings.FollowedArtists ??= new List<string>();
        _vm.CurrentSelectedArtist.IsFollowed = followed
            .Contains(resolvedArtistName, StringComparer.OrdinalIgnoreCase);

        _artistPageFor = resolvedArtistName;
        _artistPage = null;
        _isLoadingArtistPage = true;
        _artistProfileUrl = "";
        _currentArtistReleases.Clear();
        _artistReleaseFilter = "all";
        _artistReleaseNewestFirst = true;
        // The incremented generation goes to the avatar video and the page load along with the
        // name.
        var generation = ++_artistLoadGeneration;
        ArtistCardName.Text = resolvedArtistName;
        ArtistMetaContainer.Children.Clear();
        ArtistMetaContainer.Visibility = Visibility.Collapsed;
        ArtistAboutText.Text = "";
        ArtistAboutSection.Visibility = Visibility.Collapsed;
        ArtistTagsSourceRow.Visibility = Visibility.Collapsed;
        ArtistTagsContainer.Children.Clear();
        ArtistTagsScroller.Visibility = Visibility.Collapsed;
        ArtistCardAvatar.Fill = null;
        ArtistCardAvatar.Visibility = Visibility.Collapsed;
        ArtistAvatarFallback.Text = ArtistInitials(resolvedArtistName);
        ArtistAvatarFallback.Visibility = Visibility.Visible;
        StartArtistAvatarVideo(resolvedArtistName, generation);
        ArtistIdentityGrid.ColumnSpacing = 32;
        BtnArtistPlayAll.Visibility = Visibility.Collapsed;
        BtnArtistProfile.Visibility = Visibility.Collapsed;
        ArtistProfileButtonText.Text = "Профиль";
        UpdateArtistFollowButton();
        _currentArtistTopTracks = new List<Track>();
        ArtistTopTitle.Text = "Популярные треки";
        ArtistTopSection.Visibility = Visibility.Visible;
        // Scrolls back to the top instantly, so a new artist is never shown at the previous
        // artist's scroll offset.
        ArtistPageScroll.ChangeView(null, 0, null, disableAnimation: true);
        RenderArtistTopSkeleton();
        ArtistReleasesSection.Visibility = Visibility.Collapsed;
        ArtistFeaturedSection.Visibility = Visibility.Collapsed;
        ArtistSimilarSection.Visibility = Visibility.Collapsed;
        ArtistMoreSection.Visibility = Visibility.Collapsed;
        ArtistMoreTracksContainer.Children.Clear();
        ArtistReleaseFilterBar.Children.Clear();
        ArtistReleasesGrid.Children.Clear();
        ArtistReleasesGrid.RowDefinitions.Clear();
        ArtistReleasesGrid.ColumnDefinitions.Clear();
        ArtistFeaturedTracksContainer.Children.Clear();
        ArtistSimilarContainer.Children.Clear();
        App.AppLog("Artist profile: state reset");

        // A fresh open shows the whole overlay and animates it in. Moving between artists keeps
        // the overlay in place and animates only the page content.
        if (!transitionFromCloseState)
        {
            ArtistCardOverlay.Opacity = 1;
            ArtistCardOverlay.Visibility = Visibility.Visible;
            _vm.IsArtistCardOpen = true;
            KeepMiniPlayerAbovePageOverlays();
            AnimateArtistPageEntrance(ArtistCardOverlay, startX: 28, startY: 0);
            App.AppLog("Artist profile: overlay visible");
        }
        else
        {
            KeepMiniPlayerAbovePageOverlays();
            AnimateArtistPageEntrance(ArtistPageScroll, startX: 28, startY: 0);
        }

        // The load is not awaited here, so ShowArtistCard returns right away, with the top-tracks
        // skeleton showing in the meantime.
        LoadArtistPageAsync(resolvedArtistName, generation);
        App.AppLog("Artist profile: load requested");
    }

    bool ArtistBackOrClose()
    {
        // Returns false when the page is hidden, so the caller can handle the back action
        // elsewhere. Otherwise it goes to the previous artist in the trail, or closes the page
        // when only one entry remains.
        if (ArtistCardOverlay.Visibility != Visibility.Visible) return false;
        if (_artistTrail.Count > 1)
        {
            _artistTrail.RemoveAt(_artistTrail.Count - 1);
            var back = _artistTrail[^1];
            ShowArtistCard(back, addToTrail: false);
        }
        else CloseArtistCard_Click(null, null);
        return true;
    }

    /// <summary>
    /// The result of ArtistBackOrClose is discarded because the button is only visible while the
    /// page is open.
    /// </summary>
    void ArtistBack_Click(object sender, RoutedEventArgs e) => ArtistBackOrClose();
}
