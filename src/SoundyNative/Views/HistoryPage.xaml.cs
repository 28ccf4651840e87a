/*
 * Builds the listening-history list in code, one button row for each entry of the shared view
 * model's RecentlyPlayed collection, and keeps it in step with that model. The constructor fills
 * the list once, then subscribes to language changes, collection changes and
 * IsPlaying/CurrentTrack changes, and queues each reaction onto the page's dispatcher before
 * touching controls. PopulateHistory discards all rows and _trackBindings together, rebuilds both,
 * and ends by calling UpdatePlayingState, which walks _trackBindings to highlight the row of the
 * current track. Clicking a row hands its Track to PlayOrToggleTrack, and the clear button empties
 * the history and rebuilds.
 */
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using SoundyNative.ViewModels;
using SoundyNative.Models;
using SoundyNative.Views;
using SoundyNative.Controls;
using Windows.UI;

namespace SoundyNative.Views;

public sealed partial class HistoryPage : Page
{
    /// <summary>
    /// Keeps the controls of one row that UpdatePlayingState restyles, so it can change them
    /// without searching the visual tree; PopulateHistory sets all four properties, and the null!
    /// initializers only quiet nullability warnings.
    /// </summary>
    private sealed class HistoryTrackBinding
    {
        public Track Track { get; set; } = null!;
        public TextBlock TitleText { get; set; } = null!;
        public Border PlayingOverlay { get; set; } = null!;
        public SfIcon PlayingIcon { get; set; } = null!;
    }

    /// <summary>
    /// Mirrors HistoryContainer's children: both are cleared and refilled together in
    /// PopulateHistory, so every entry refers to a row that is currently shown.
    /// </summary>
    private readonly List<HistoryTrackBinding> _trackBindings = new();

    public HistoryPage()
    {
        this.InitializeComponent();
        // With Required caching the same page instance is reused across navigations, so this
        // constructor and its subscriptions run once rather than on each visit.
        this.NavigationCacheMode = NavigationCacheMode.Required;
        PopulateHistory();
        
        SoundyNative.Services.LocalizationService.LanguageChanged += (s, e) =>
        {
            // The event may be raised off the UI thread, so the text update is queued onto the
            // page's dispatcher.
            this.DispatcherQueue.TryEnqueue(UpdateLanguage);
        };

        SoundyNative.ViewModels.MainViewModel.Instance.RecentlyPlayed.CollectionChanged += (s, e) =>
        {
            this.DispatcherQueue.TryEnqueue(PopulateHistory);
        };

        SoundyNative.ViewModels.MainViewModel.Instance.PropertyChanged += (s, e) =>
        {
            // Only these two properties change the highlight; all other property changes are
            // ignored.
            if (e.PropertyName == nameof(SoundyNative.ViewModels.MainViewModel.IsPlaying) ||
                e.PropertyName == nameof(SoundyNative.ViewModels.MainViewModel.CurrentTrack))
            {
                this.DispatcherQueue.TryEnqueue(UpdatePlayingState);
            }
        };
        // Sets the texts for the current language now, since the subscription above only reacts to
        // later changes.
        UpdateLanguage();
    }

    /// <summary>
    /// Finds the current row with Track.Matches rather than reference equality. There is no break,
    /// so if the history holds duplicate entries, every matching row is highlighted. For example,
    /// with CurrentTrack matching the second entry and IsPlaying false, that row gets the accent
    /// title, a visible overlay and SpeakerZzz, while every other row is reset.
    /// </summary>
    private void UpdatePlayingState()
    {
        var currentTrack = SoundyNative.ViewModels.MainViewModel.Instance.CurrentTrack;
        var isPlaying = SoundyNative.ViewModels.MainViewModel.Instance.IsPlaying;
        // Uses the pink accent when ThemeService.IsPink and the fixed RGB 30,215,96 color
        // otherwise; the brushes are built fresh on each call and shared by all rows.
        var accentBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            SoundyNative.Services.ThemeService.IsPink
                ? SoundyNative.Services.ThemeService.PinkAccentColor
                : Windows.UI.Color.FromArgb(255, 30, 215, 96));
        var whiteBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);

        foreach (var binding in _trackBindings)
        {
            // A null currentTrack matches nothing, so every row falls through to the reset below.
            if (currentTrack is not null && binding.Track.Matches(currentTrack))
            {
                binding.TitleText.Foreground = accentBrush;
                binding.PlayingOverlay.Visibility = Visibility.Visible;
                binding.PlayingIcon.Symbol = isPlaying
                    ? Controls.SfSymbol.SpeakerWave2
                    : Controls.SfSymbol.SpeakerZzz;
                binding.PlayingIcon.Foreground = accentBrush;
                continue;
            }

            // The icon symbol is left unchanged here because the collapsed overlay hides it.
            binding.TitleText.Foreground = whiteBrush;
            binding.PlayingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateLanguage()
    {
        TxtHistoryHeader.Text = SoundyNative.Services.LocalizationService.Get("ListeningHistory");
        TxtClearHistory.Content = SoundyNative.Services.LocalizationService.Get("ClearHistory");
    }

    /// <summary>
    /// Always a full rebuild: any CollectionChanged event, whatever its kind, recreates every row,
    /// cover, badge and click handler.
    /// </summary>
    private void PopulateHistory()
    {
        HistoryContainer.Children.Clear();
        _trackBindings.Clear();
        var tracks = SoundyNative.ViewModels.MainViewModel.Instance.RecentlyPlayed;
        
        foreach (var track in tracks)
        {
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 16, 16)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 26, 26)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Tag = track
            };
            
            btn.Click += (s, e) =>
            {
                // Reads the track back from the button's Tag instead of capturing it, so the
                // handler needs only the sender.
                if (s is Button b && b.Tag is Track t)
                {
                    SoundyNative.ViewModels.MainViewModel.Instance.PlayOrToggleTrack(t);
                }
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Three columns: artwork sized to its content, text taking the remaining width,
            // duration sized to its content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // Artwork grid with play overlay
            var artGrid = new Grid { Width = 40, Height = 40, Margin = new Thickness(0, 0, 14, 0) };
            
            var artImg = new Microsoft.UI.Xaml.Controls.Image { Width = 40, Height = 40, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            artGrid.Children.Add(artImg);
            // Requests size 80 for an image displayed at 40 by 40, twice the displayed size.
            SoundyNative.Services.CoverCacheService.SetCover(artImg, track.CoverUrl, 80);
                
            var overlay = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(180, 0, 0, 0)),
                CornerRadius = new CornerRadius(4),
                Visibility = Visibility.Collapsed // Hidden by default
            };
            // The Play symbol and this color are overwritten by UpdatePlayingState before the
            // overlay is ever made visible.
            var playIcon = new SfIcon
            {
                Symbol = Controls.SfSymbol.Play,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 215, 96)),
                Size = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            overlay.Child = playIcon;
            artGrid.Children.Add(overlay);
            
            // The badge wrapper, not artGrid, goes into column 0, so the badges stay with the
            // cover.
            var artworkWithBadge = SoundyNative.Controls.SourceBadge.WrapCover(artGrid, track.Source, 18);
            SoundyNative.Controls.TrackFormatBadge.AddAi(artworkWithBadge, track, true);
            Grid.SetColumn(artworkWithBadge, 0);
            grid.Children.Add(artworkWithBadge);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleBlock = new TextBlock 
            { 
                Text = track.Title, 
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White), 
                FontWeight = Microsoft.UI.Text.FontWeights.Medium, 
                FontSize = 13
            };
            
            var artistBlock = new TextBlock 
            { 
                Text = track.Artist, 
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 136, 136, 136)), 
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            SoundyNative.Controls.ArtistNavigation.SetIsEnabled(artistBlock, true);
            
            var albumBlock = new TextBlock 
            { 
                Text = track.Album, 
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 136, 136, 136)), 
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            
            var subLine = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                Spacing = 4
            };
            
            subLine.Children.Add(artistBlock);
            // The separator and album appear only when Album has visible text; albumBlock is built
            // either way but added only here.
            if (!string.IsNullOrWhiteSpace(track.Album))
            {
                subLine.Children.Add(new TextBlock 
                { 
                    Text = "•", 
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 100, 100)), 
                    FontSize = 11
                });
                subLine.Children.Add(albumBlock);
            }

            info.Children.Add(titleBlock);
            info.Children.Add(subLine);
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var duration = new TextBlock 
            { 
                Text = track.DurationStr, 
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 102, 102, 102)), 
                FontSize = 11, 
                VerticalAlignment = VerticalAlignment.Center 
            };
            Grid.SetColumn(duration, 2);
            grid.Children.Add(duration);

            // Recorded once the row's controls exist, so the UpdatePlayingState call at the end
            // can restyle this row.
            _trackBindings.Add(new HistoryTrackBinding
            {
                Track = track,
                TitleText = titleBlock,
                PlayingOverlay = overlay,
                PlayingIcon = playIcon
            });

            btn.Content = grid;
            HistoryContainer.Children.Add(btn);
        }

        // New rows start in the plain, unhighlighted state, so the current-track highlight must be
        // applied again after each rebuild.
        UpdatePlayingState();
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        MainViewModel.Instance.ClearUserHistory();
        // Rebuilds synchronously right after clearing, without going through the dispatcher queue.
        PopulateHistory();
    }
}
