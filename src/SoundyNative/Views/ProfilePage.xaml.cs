/*
 * Shows and edits the signed-in user's profile. ShowAccount is the one refresh routine: it fills
 * the header and edit fields from AuthService.Current, or blanks them for a guest. It runs at
 * construction, after each save, avatar or banner change and sign-out, and whenever AuthService
 * raises UserChanged. Edits go to AuthService in a single update call, and images are picked as
 * JPEG files and uploaded as raw bytes.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Controls;
using SoundyNative.Services;

namespace SoundyNative.Views;

/// <summary>Свой профиль Soundy: просмотр и правка через AuthService, смена фото и баннера, выход.</summary>
public sealed partial class ProfilePage : Page
{
    public ProfilePage()
    {
        this.InitializeComponent();
        // The cached instance is reused on later visits, so the constructor and the subscription
        // below don't run again for them.
        this.NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
        // The refresh is queued on the page's dispatcher so it touches controls on the UI thread,
        // whichever thread raises UserChanged.
        AuthService.UserChanged += () => DispatcherQueue.TryEnqueue(ShowAccount);
        ShowAccount();
    }

    private void ShowAccount()
    {
        var user = AuthService.Current;
        if (user == null)
        {
            TxtDisplayName.Text = "Гость";
            TxtUsername.Text = "Войдите в аккаунт Soundy";
            TxtBio.Text = "";
            TxtPresence.Text = "";
            AvatarBrush.ImageSource = null;
            ImgBanner.Source = null;
            BadgesHost.Children.Clear();
            EditName.Text = "";
            EditUsername.Text = "";
            EditBio.Text = "";
            EditStatus.Text = "";
            return;
        }
        TxtDisplayName.Text = user.DisplayLabel;
        TxtUsername.Text = string.IsNullOrEmpty(user.Username) ? user.DisplayEmail : "@" + user.Username;
        TxtBio.Text = user.Bio;
        TxtPresence.Text = string.IsNullOrEmpty(user.StatusText) ? "" : user.StatusText;
        // Only absolute URLs load an image; an empty, relative or malformed URL clears it.
        AvatarBrush.ImageSource = Uri.TryCreate(user.AvatarUrl, UriKind.Absolute, out var avatar) ? new BitmapImage(avatar) : null;
        ImgBanner.Source = Uri.TryCreate(user.BannerUrl, UriKind.Absolute, out var banner) ? new BitmapImage(banner) : null;
        BadgesHost.Children.Clear();
        // A null badge list is shown as an empty row.
        BadgesHost.Children.Add(Badges.Row(user.Badges ?? new()));

        EditName.Text = user.DisplayName ?? "";
        EditUsername.Text = user.Username ?? "";
        EditBio.Text = user.Bio;
        EditStatus.Text = user.StatusText;
        EditShareListening.IsOn = user.ShareListening;
        // Matches the user's presence against each item's Tag; an unknown or null presence selects
        // the first item.
        EditPresence.SelectedItem = EditPresence.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == user.Presence)
            ?? EditPresence.Items[0];
    }

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = await AuthService.UpdateProfileAsync(
            EditName.Text.Trim(), EditBio.Text.Trim(), EditUsername.Text.Trim(),
            presence: (EditPresence.SelectedItem as ComboBoxItem)?.Tag as string,
            statusText: EditStatus.Text.Trim(), shareListening: EditShareListening.IsOn);
        // A server message takes precedence; otherwise a generic success or failure text is shown.
        TxtProfileStatus.Text = message ?? (ok ? "Профиль сохранён" : "Не удалось сохранить профиль");
        ShowAccount();
    }

    private async System.Threading.Tasks.Task<byte[]?> PickJpegAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // On desktop WinUI the picker must be tied to the main window handle before it can open.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, App.WindowHandle);
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        var file = await picker.PickSingleFileAsync();
        // Cancelling returns null. Only the extension filter limits the file type; the bytes are
        // not checked to be JPEG.
        return file == null ? null : await File.ReadAllBytesAsync(file.Path);
    }

    private async void ChangeAvatar_Click(object sender, RoutedEventArgs e)
    {
        var jpeg = await PickJpegAsync();
        if (jpeg == null) return;
        var (ok, message) = await AuthService.SetAvatarAsync(jpeg);
        // A failure that comes without a message clears the status text.
        TxtProfileStatus.Text = message ?? (ok ? "Фото обновлено" : "");
        ShowAccount();
    }

    private async void ChangeBanner_Click(object sender, RoutedEventArgs e)
    {
        var jpeg = await PickJpegAsync();
        if (jpeg == null) return;
        var (ok, message) = await AuthService.SetBannerAsync(jpeg);
        TxtProfileStatus.Text = message ?? (ok ? "Баннер обновлён" : "");
        ShowAccount();
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        AuthService.SignOut();
        ShowAccount();
    }
}
