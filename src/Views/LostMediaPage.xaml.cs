/*
 * Code-behind for a page that lists archive recordings kept in the shared MainViewModel singleton
 * and plays them. The constructor applies localized text, re-applies it on every language change,
 * and starts a load that fills LostMediaItems from an Internet Archive search only when the list
 * is empty. It then writes "Artist — Title" into three rows. Card clicks play the item at a fixed
 * index, and play-all rebuilds the queue from every item's track.
 */
using SoundyNative.ViewModels;
using SoundyNative.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace SoundyNative.Views
{
    public sealed partial class LostMediaPage : Page
    {
        public MainViewModel ViewModel => MainViewModel.Instance;

        public LostMediaPage()
        {
            this.InitializeComponent();
            // Required caching keeps and reuses this page instance, so the constructor's
            // subscription and load are not repeated on each visit.
            NavigationCacheMode = NavigationCacheMode.Required;
            ApplyLocalization();
            LocalizationService.LanguageChanged += (s, e) => ApplyLocalization();
            // The task is discarded, so the constructor returns at once and the rows fill in when
            // the search completes.
            _ = LoadArchiveAsync();
        }

        // Записи архива — из Internet Archive; первые три показаны карточками.
        private async System.Threading.Tasks.Task LoadArchiveAsync()
        {
            // The list lives on the shared view model, so later loads reuse it, and a search adds
            // at most 12 items.
            if (ViewModel.LostMediaItems.Count == 0)
                foreach (var track in (await InternetArchiveService.SearchAsync("lost media")).Take(12))
                    ViewModel.LostMediaItems.Add(new Models.LostMediaItem { Track = track });
            // Rows past the item count get null content; with 2 items, Row3 is cleared.
            var rows = new[] { Row1, Row2, Row3 };
            for (int i = 0; i < rows.Length; i++)
                rows[i].Content = i < ViewModel.LostMediaItems.Count ? $"{ViewModel.LostMediaItems[i].Track?.Artist} — {ViewModel.LostMediaItems[i].Track?.Title}" : null;
        }

        private void ApplyLocalization()
        {
            TxtArchivalTag.Text = LocalizationService.Get("ArchivalRecord");
            TxtLostMediaTitle.Text = LocalizationService.Get("LostMedia");
            TxtLostMediaSubtitle.Text = LocalizationService.Get("LostMediaArchive");
            // This label is chosen by language code rather than looked up; any code other than
            // "RU" gets English.
            TxtPlayVault.Text = LocalizationService.CurrentLanguage == "RU" ? "Слушать архив" : "Play vault";
        }

        /// <summary>
        /// The count guard makes a click before loading finishes, or with fewer items than the
        /// card's index, do nothing.
        /// </summary>
        private void Card1_Click(object sender, RoutedEventArgs e) { if (ViewModel.LostMediaItems.Count > 0) ViewModel.PlayLostMedia(ViewModel.LostMediaItems[0]); }
        private void Card2_Click(object sender, RoutedEventArgs e) { if (ViewModel.LostMediaItems.Count > 1) ViewModel.PlayLostMedia(ViewModel.LostMediaItems[1]); }
        private void Card3_Click(object sender, RoutedEventArgs e) { if (ViewModel.LostMediaItems.Count > 2) ViewModel.PlayLostMedia(ViewModel.LostMediaItems[2]); }
        
        private void PlayAllLostMedia_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.LostMediaItems.Count > 0)
            {
                // Clearing drops the existing queue; items with a null Track are skipped, but item
                // 0 is still what gets played.
                ViewModel.Queue.Clear();
                foreach (var item in ViewModel.LostMediaItems)
                    if (item.Track != null) ViewModel.Queue.Add(item.Track);
                ViewModel.PlayLostMedia(ViewModel.LostMediaItems[0]);
            }
        }
    }
}
