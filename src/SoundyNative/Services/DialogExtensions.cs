using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace SoundyNative.Services;

/// <summary>
/// WinUI показывает в окне только один ContentDialog за раз (второй ShowAsync бросает исключение),
/// поэтому диалоги приложения встают в очередь и показываются по одному.
/// </summary>
public static class DialogExtensions
{
    private static readonly SemaphoreSlim _gate = new(1, 1);

    public static async Task<ContentDialogResult> ShowRegisteredAsync(this ContentDialog dialog)
    {
        await _gate.WaitAsync();
        try { return await dialog.ShowAsync(); }
        finally { _gate.Release(); }
    }

    public static Task ShowAsyncQueue(this ContentDialog dialog) => dialog.ShowRegisteredAsync();
}
