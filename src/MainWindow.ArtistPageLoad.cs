/*
 * Loads an artist's profile and fills the artist card with it. LoadArtistPageAsync gets the page
 * from MusicApiService, or builds one from a track search and an artist search when none comes
 * back. It then fills empty avatar, bio and tag fields from a matching artist result and merges
 * extra credited tracks from a second search. Last it renders meta chips, about text, tags, track
 * lists, releases, featured tracks and similar artists. After every await, _artistPageFor and
 * _artistLoadGeneration are checked so that a reply for a name or load already replaced never
 * touches the UI; the background avatar and stats loaders receive the same generation.
 */
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using SoundyNative.Models;
using SoundyNative.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Media;
using Windows.System;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Text;

namespace SoundyNative
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Each checkpoint compares name and generation with _artistPageFor and
        /// _artistLoadGeneration and returns quietly on mismatch, so the UI is changed only for the
        /// most recent request; any exception goes to the outer catch, which shows an error chip.
        /// </summary>
        private async Task LoadArtistPageAsync(string name, int generation)
        {
            try
            {
                var page = await MusicApiService.GetArtistPageAsync(name);
                Artist? profileArtist = null;
                App.AppLog($"Artist profile: response {name}, found={page != null}");
                // The artist-page request may finish after the user has opened another artist or
                // reopened this one, so its result is dropped if the name or generation has moved
                // on.
                if (_artistPageFor != name || generation != _artistLoadGeneration)
                {
                    return;
                }
                if (page == null)
                {
                    // Both searches run concurrently, and WhenAll waits for both; a failure in
                    // either one reaches the outer catch.
                    var tracksTask = MusicApiService.SearchAsync(name, "all");
                    var artistsTask = MusicApiService.SearchArtistsAsync(name);
                    await Task.WhenAll(tracksTask, artistsTask);
                    if (_artistPageFor != name || generation != _artistLoadGeneration)
                    {
                        return;
                    }
                    // The name argument itself is not trimmed, so a match needs the trimmed Name
                    // or Username to equal it exactly, ignoring case.
                    profileArtist = (await artistsTask).FirstOrDefault(a =>
                        string.Equals(a.Name.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(a.Username.Trim(), name, StringComparison.OrdinalIgnoreCase));
                    // A null track search result counts as empty, and a track is kept only when
                    // one of its split credits equals the name, not merely when it contains it.
                    var prefixTracks = (await tracksTask ?? new List<Track>())
                        .Where(t => ArtistNames.Split(t.Artist).Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    // Builds the page from search matches. With 50 matching tracks, the first 10
                    // go to Top, tracks 11 to 45 go to More, and the last 5 are dropped. TopKind
                    // "latest" later makes the section title "Треки" instead of "Популярные
                    // треки".
                    page = new ArtistPageData
                    {
                        Name = name,
                        Avatar = profileArtist?.AvatarUrl ?? _vm.CurrentSelectedArtist?.AvatarUrl ?? "",
                        Fans = profileArtist?.Fans ?? 0,
                        TrackCount = profileArtist?.TracksCount ?? 0,
                        Bio = profileArtist?.Bio ?? "",
                        ProfileUrl = profileArtist?.ProfileUrl ?? "",
                        Source = profileArtist?.Source ?? "",
                        Tags = profileArtist?.Tags ?? [],
                        TopKind = "latest",
                        Top = prefixTracks.Take(10).ToList(),
                        More = prefixTracks.Skip(10).Take(35).ToList(),
                    };
                }
                // Gap filling runs for both an API page and a page built from search whenever the
                // avatar, bio or tags are empty.
                if (page != null &&
                    (string.IsNullOrWhiteSpace(page.Avatar) || string.IsNullOrWhiteSpace(page.Bio) || (page.Tags?.Count ?? 0) == 0))
                {
                    // Reuses the artist found by the fallback; if there is none, the artist search
                    // runs again here.
                    if (profileArtist == null)
                    {
                        var artists = await MusicApiService.SearchArtistsAsync(name);
                        if (_artistPageFor != name || generation != _artistLoadGeneration)
                        {
                            return;
                        }
                        // OrderByDescending on a bool puts "sc" matches first, and because the
                        // sort is stable the other matches keep their search order.
                        profileArtist = artists
                            .Where(a => string.Equals(a.Name.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(a.Username.Trim(), name, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(a => string.Equals(a.Source, "sc", StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();
                    }
                    if (profileArtist != null)
                    {
                        // Only empty fields are overwritten, so values from the artist page always
                        // win over the search result.
                        if (string.IsNullOrWhiteSpace(page.Avatar)) page.Avatar = profileArtist.AvatarUrl;
                        if (string.IsNullOrWhiteSpace(page.Bio)) page.Bio = profileArtist.Bio;
                        if ((page.Tags?.Count ?? 0) == 0) page.Tags = profileArtist.Tags ?? [];
                        // Fans is replaced only when it is zero or negative; TrackCount is never
                        // filled from the search.
                        if (page.Fans <= 0) page.Fans = profileArtist.Fans;
                        if (string.IsNullOrWhiteSpace(page.Source)) page.Source = profileArtist.Source;
                        if (string.IsNullOrWhiteSpace(page.ProfileUrl)) page.ProfileUrl = profileArtist.ProfileUrl;
                    }
                }

                if (page != null)
                {
                    // Re-run the exact-name search and only add true artist
                    // credits that were absent from the artist-page payload.
                    try
                    {
                        var supplemental = await MusicApiService.SearchAsync(name, "all");
                        if (_artistPageFor != name || generation != _artistLoadGeneration)
                        {
                            return;
                        }
                        // Keys of the tracks already on the page, compared case-insensitively, so
                        // the loop below adds only new tracks.
                        var known = new HashSet<string>(
                            page.Top.Concat(page.More).Select(ArtistTrackKey),
                            StringComparer.OrdinalIgnoreCase);
                        foreach (var track in supplemental ?? new List<Track>())
                        {
                            var credits = ArtistNames.Split(track.Artist);
                            if (!credits.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            var key = ArtistTrackKey(track);
                            // HashSet.Add returns false for a known key, which also drops repeats
                            // inside the supplemental results themselves.
                            if (!known.Add(key))
                                continue;
                            // A track with several credits where the name is not listed first
                            // counts as a feature. For credits "A, B", it goes to Featured when
                            // the page is for B and to More when it is for A. Featured has no cap,
                            // while More stops at 35 tracks.
                            if (credits.Count > 1 &&
                                !credits[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                                page.Featured.Add(track);
                            else if (page.More.Count < 35)
                                page.More.Add(track);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here only skips the extra credits; the page loaded so far is
                        // still rendered.
                        App.AppLog($"Artist supplemental credits failed ({name}): {ex.Message}");
                    }
                }

                if (page == null)
                {
                    if (_artistPageFor == name && generation == _artistLoadGeneration)
                    {
                        _isLoadingArtistPage = false;
                        ArtistTopSection.Visibility = Visibility.Collapsed;
                    }
                    return;
                }
                // Last staleness check before the window's controls are changed; nothing below
                // awaits, so the render runs without interruption.
                if (_artistPageFor != name || generation != _artistLoadGeneration)
                {
                    return;
                }
                _isLoadingArtistPage = false;
                _artistPage = page;
                // Uses the requested name when the payload's Name is empty.
                ArtistCardName.Text = page.Name.Length > 0 ? page.Name : name;
                App.AppLog($"Artist profile: rendering {name}, top={page.Top.Count}, more={page.More.Count}, releases={page.Releases.Count}");
                // The first non-blank cover among Top and then More is the last fallback picture.
                var coverCandidate = page.Top.Concat(page.More).Select(t => t.CoverUrl).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "";
                var currentArtistAvatar = _vm.CurrentSelectedArtist?.AvatarUrl ?? "";
                // Takes the first non-blank of the page avatar, the page Img, the currently
                // selected artist's avatar, and a track cover, in that order.
                var visualArtist = new[] { page.Avatar, page.Img, currentArtistAvatar, coverCandidate }
                    .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "";
                if (!string.IsNullOrWhiteSpace(visualArtist))
                {
                    // Started without awaiting so the text sections render at once; the generation
                    // lets the loader ignore its own result if the page has changed by then.
                    _ = LoadArtistAvatarImageAsync(visualArtist, generation);
                }
                // Pages whose normalized source is "ym" never show the profile button, because the
                // URL is cleared.
                var ymArtist = MusicSource.Normalize(page.Source) == "ym";
                _artistProfileUrl = ymArtist ? "" : (page.ProfileUrl?.Trim() ?? "");
                // The button shows only for an absolute http or https URL; relative or
                // other-scheme values keep it hidden.
                BtnArtistProfile.Visibility = !ymArtist && Uri.TryCreate(_artistProfileUrl, UriKind.Absolute, out var _profileUri)
                    && (_profileUri.Scheme == Uri.UriSchemeHttps || _profileUri.Scheme == Uri.UriSchemeHttp)
                    ? Visibility.Visible : Visibility.Collapsed;
                ArtistProfileButtonText.Text = string.Equals(page.Source, "Sc", StringComparison.OrdinalIgnoreCase)
                    ? "Soundcloud" : "Профиль";
                ArtistMetaContainer.Children.Clear();
                // For "sc" sources the audience is labelled with the subscriber word and the track
                // count always gets its own chip; for other sources the track count is shown only
                // when there is no release count.
                var isScSource = string.Equals(page.Source, "sc", StringComparison.OrdinalIgnoreCase);
                if (page.Fans > 0)
                {
                    // FormatArtistAudience receives the three Russian plural forms for 1, for 2–4
                    // and for 5 or more, as RuPlural does below.
                    ArtistMetaContainer.Children.Add(ArtistMetaChip(FormatArtistAudience(
                        page.Fans, isScSource ? "подписчик" : "фанат", isScSource ? "подписчика" : "фаната", isScSource ? "подписчиков" : "фанатов")));
                }
                if (isScSource && page.TrackCount > 0)
                    ArtistMetaContainer.Children.Add(ArtistMetaChip(
                        $"{page.TrackCount} {RuPlural(page.TrackCount, "трек", "трека", "треков")}"));
                // Example: an "sc" page with 12 tracks and 3 albums shows both a track chip and a
                // release chip, while any other source with the same numbers shows only "3
                // релиза".
                if (page.AlbumCount > 0)
                {
                    ArtistMetaContainer.Children.Add(ArtistMetaChip(
                        $"{page.AlbumCount} {RuPlural(page.AlbumCount, "релиз", "релиза", "релизов")}"));
                }
                else if (!isScSource && page.TrackCount > 0)
                {
                    ArtistMetaContainer.Children.Add(ArtistMetaChip(
                        $"{page.TrackCount} {RuPlural(page.TrackCount, "трек", "трека", "треков")}"));
                }
                if (!string.IsNullOrWhiteSpace(page.CareerStart))
                {
                    ArtistMetaContainer.Children.Add(ArtistMetaChip($"с {page.CareerStart}"));
                }
                if (!string.IsNullOrWhiteSpace(page.Country))
                {
                    ArtistMetaContainer.Children.Add(ArtistMetaChip(page.Country));
                }
                // The meta row is hidden when no chip qualified, so an empty strip takes no space.
                ArtistMetaContainer.Visibility = ArtistMetaContainer.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (isScSource)
                {
                    // Extra stats are fetched in the background only for "sc" pages, again tied to
                    // the generation.
                    _ = LoadSupplementalDeezerArtistStatsAsync(page.Name, generation);
                }
                App.AppLog("Artist profile: identity ready");

                var aboutClean = page.Bio?.Trim() ?? "";
                if (aboutClean.Length > 0)
                {
                    // Tags become spaces before entity decoding, so encoded markup such as
                    // "&lt;b&gt;" stays visible as text instead of being stripped; whitespace is
                    // collapsed last so that the spaces added here merge.
                    aboutClean = System.Text.RegularExpressions.Regex.Replace(aboutClean, "<[^>]+>", " ");
                    aboutClean = System.Net.WebUtility.HtmlDecode(aboutClean);
                    aboutClean = System.Text.RegularExpressions.Regex.Replace(aboutClean, "\\s+", " ").Trim();
                }
                var aboutText = aboutClean;
                // Texts longer than 520 characters are cut at the last space at or before index
                // 520 if that space lies past index 420, otherwise at exactly 520. Trailing
                // punctuation is then trimmed and an ellipsis added. With a space at 500, 500
                // characters remain; with the last space at 400, 520 remain.
                if (aboutText.Length > 520)
                {
                    var cut = aboutText.LastIndexOf(' ', 520);
                    aboutText = aboutText[..(cut > 420 ? cut : 520)].TrimEnd(' ', ',', ';', ':', '.', '-') + "…";
                }
                ArtistAboutText.Text = aboutText;
                ArtistAboutSection.Visibility = string.IsNullOrWhiteSpace(ArtistAboutText.Text) ? Visibility.Collapsed : Visibility.Visible;

                ArtistTagsContainer.Children.Clear();
                // Each tag is trimmed and loses leading '#' signs; then blanks are dropped,
                // case-insensitive duplicates removed, and at most 8 kept, because the pill adds
                // its own '#'.
                foreach (var tag in (page.Tags ?? new List<string>())
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim().TrimStart('#').Trim())
                    .Where(t => t.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(8))
                {
                    // Low-alpha white fill and border give a faint pill on the dark card.
                    ArtistTagsContainer.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(0x07, 0xFF, 0xFF, 0xFF)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(11, 5, 11, 5),
                        Margin = new Thickness(0, 0, 6, 4),
                        Child = new TextBlock
                        {
                            Text = "#" + tag,
                            Foreground = new SolidColorBrush(Color.FromArgb(0xD8, 0xFF, 0xFF, 0xFF)),
                            FontSize = 13,
                        },
                    });
                }
                ArtistTagsScroller.Visibility = ArtistTagsContainer.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                ArtistTagsSourceBadge.Source = page.Source;
                ArtistTagsSource.Text = MusicSource.GetName(MusicSource.Normalize(page.Source));
                // The source label is shown only when there are tags and the normalized source has
                // a display name.
                ArtistTagsSourceRow.Visibility = ArtistTagsContainer.Children.Count > 0 && !string.IsNullOrEmpty(ArtistTagsSource.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                App.AppLog("Artist profile: tags ready");

                // Stored in the field before RenderArtistTopTracks is called.
                _currentArtistTopTracks = page.Top;
                ArtistTopTitle.Text = string.Equals(page.TopKind, "latest", StringComparison.OrdinalIgnoreCase) ? "Треки" : "Популярные треки";
                RenderArtistTopTracks();
                ArtistTopSection.Visibility = page.Top.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                BtnArtistPlayAll.Visibility = page.Top.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // RenderArtistMoreTracks filters More against Top and deduplicates it again, since
                // the supplemental merge used ArtistTrackKey instead of Id.
                RenderArtistMoreTracks(page);
                App.AppLog("Artist profile: tracks ready");
                // A null release list becomes empty so the count, the filters and the render all
                // get a list.
                _currentArtistReleases = page.Releases ?? new List<ArtistRelease>();
                ArtistReleasesCount.Text = _currentArtistReleases.Count > 0
                    ? $"{_currentArtistReleases.Count} {RuPlural(_currentArtistReleases.Count, "релиз", "релиза", "релизов")}"
                    : "";
                // Filters are built before the releases are rendered.
                BuildArtistReleaseFilters();
                RenderArtistReleases();
                ArtistReleasesSection.Visibility = _currentArtistReleases.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                App.AppLog("Artist profile: releases ready");

                ArtistFeaturedTracksContainer.Children.Clear();
                // Featured rows are numbered from 1 and passed null as the third argument, as the
                // More rows are.
                for (var i = 0; i < page.Featured.Count; i++)
                {
                    ArtistFeaturedTracksContainer.Children.Add(CreateArtistTrackRow(page.Featured[i], i + 1, null));
                }
                ArtistFeaturedSection.Visibility = ArtistFeaturedTracksContainer.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                ArtistSimilarContainer.Children.Clear();
                // Similar artists without an image are skipped, and at most 8 cards are shown.
                foreach (var rel in page.Related.Where(r => !string.IsNullOrWhiteSpace(r.Img)).Take(8))
                {
                    ArtistSimilarContainer.Children.Add(CreateSimilarArtistCard(rel));
                }
                ArtistSimilarSection.Visibility = ArtistSimilarContainer.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                App.AppLog($"Artist profile: render complete {name}");
            }
            catch (Exception ex)
            {
                // The full exception is logged, but the error state is shown only if this load is
                // still current, so an old failure can't overwrite a newer page.
                App.AppLog($"Artist profile load failed ({name}): {ex}");
                if (_artistPageFor == name && generation == _artistLoadGeneration)
                {
                    _isLoadingArtistPage = false;
                    ArtistTopCardsGrid.Children.Clear();
                    ArtistTopTracksContainer.Children.Clear();
                    ArtistTopSection.Visibility = Visibility.Collapsed;
                    ArtistMetaContainer.Children.Clear();
                    ArtistMetaContainer.Children.Add(ArtistMetaChip("Не удалось загрузить профиль"));
                    ArtistMetaContainer.Visibility = Visibility.Visible;
                    ArtistTagsSourceRow.Visibility = Visibility.Collapsed;
                    ArtistTagsScroller.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Excludes tracks whose Id is already in Top, keeps the first track for each Id, ignoring
        /// case, and caps the list at 35. Top tracks with a blank Id exclude nothing, and More
        /// tracks that share the same empty Id collapse into one row.
        /// </summary>
        private void RenderArtistMoreTracks(ArtistPageData page)
        {
            ArtistMoreTracksContainer.Children.Clear();
            var featured = page.Top
                .Select(t => t.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var moreTracks = page.More
                .Where(t => !featured.Contains(t.Id))
                .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(35)
                .ToList();
            for (var i = 0; i < moreTracks.Count; i++)
            {
                ArtistMoreTracksContainer.Children.Add(CreateArtistTrackRow(moreTracks[i], i + 1, null));
            }
            ArtistMoreSection.Visibility = moreTracks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Takes the first letter of the first two words, in upper case: "daft punk" gives "DP" and
        /// "Cher" gives "C"; a null or all-space name gives "♪".
        /// </summary>
        private static string ArtistInitials(string? name)
        {
            var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return "♪";
            var first = char.ToUpperInvariant(parts[0][0]);
            return parts.Length > 1
                ? $"{first}{char.ToUpperInvariant(parts[1][0])}"
                : first.ToString();
        }

        /// <summary>
        /// Reaches the image through CoverCacheService's local copy. It returns without changes if
        /// caching gives no path, the generation is stale, or the artist overlay has been closed.
        /// </summary>
        private async Task LoadArtistAvatarImageAsync(string url, int generation)
        {
            try
            {
                var localPath = await CoverCacheService.EnsureCachedAsync(url);
                if (string.IsNullOrWhiteSpace(localPath) || generation != _artistLoadGeneration || ArtistCardOverlay.Visibility != Visibility.Visible)
                {
                    return;
                }
                // DecodePixelWidth makes the decoder scale the image to 408 pixels wide instead of
                // keeping full size in memory.
                var avatarImage = new BitmapImage { DecodePixelWidth = 408 };
                // Both handlers check the generation again, because decoding finishes later and
                // may outlive the page it was started for.
                avatarImage.ImageFailed += (_, e) =>
                {
                    if (generation != _artistLoadGeneration) return;
                    ArtistCardAvatar.Fill = null;
                    ArtistCardAvatar.Visibility = Visibility.Collapsed;
                    ArtistAvatarFallback.Visibility = Visibility.Visible;
                    App.AppLog($"Artist avatar decode failed ({_artistPageFor}): {e.ErrorMessage}");
                };
                avatarImage.ImageOpened += (_, _) =>
                {
                    if (generation != _artistLoadGeneration) return;
                    ArtistCardAvatar.Visibility = Visibility.Visible;
                    ArtistAvatarFallback.Visibility = Visibility.Collapsed;
                    // The column spacing is set only when an image really opens.
                    ArtistIdentityGrid.ColumnSpacing = 32;
                };
                // The handlers are attached before UriSource is set so that the open or failure
                // events of this load reach them.
                avatarImage.UriSource = new Uri(localPath);
                ArtistCardAvatar.Fill = new ImageBrush { ImageSource = avatarImage, Stretch = Stretch.UniformToFill };
            }
            catch (Exception ex)
            {
                // Cache or URI errors show the initials fallback, but only for the current
                // generation.
                if (generation != _artistLoadGeneration) return;
                ArtistCardAvatar.Fill = null;
                ArtistCardAvatar.Visibility = Visibility.Collapsed;
                ArtistAvatarFallback.Visibility = Visibility.Visible;
                App.AppLog($"Artist avatar load failed ({_artistPageFor}): {ex.Message}");
            }
        }
    }
}
