/*
 * Fills a dialog at construction. With a pending update, it takes that version as the title and
 * shows its notes, or a placeholder when they are blank; otherwise it shows the installed version.
 */
using Microsoft.UI.Xaml.Controls;
using SoundyNative.Services;

namespace SoundyNative.Views;

/// <summary>Что нового: заметки найденного обновления, а если его нет — текущая версия.</summary>
public sealed partial class UpdateNotesDialog : ContentDialog
{
    public UpdateNotesDialog()
    {
        this.InitializeComponent();
        // Taken from the main window at construction; it stays null if there is no window or
        // content.
        XamlRoot = App.Window?.Content?.XamlRoot;
        if (UpdateService.PendingUpdate is { } update)
        {
            Title = "Что нового в Soundy " + update.Version;
            TxtNotes.Text = string.IsNullOrWhiteSpace(update.Notes) ? "Описание изменений пока не опубликовано." : update.Notes;
        }
        else
        {
            Title = "Soundy " + UpdateService.CurrentVersion;
            TxtNotes.Text = "У вас установлена последняя версия.";
        }
    }
}
