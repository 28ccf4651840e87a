using Microsoft.UI.Xaml;

namespace SoundyNative.Services;

/// <summary>Тема приложения из настроек; задаётся в конструкторе App, до создания окна.</summary>
public static class DarkModeHelper
{
    public static void ApplyFromSettings()
    {
        var theme = SettingsService.Settings.Theme;
        if (theme == "System" || Application.Current is not { } app) return;
        app.RequestedTheme = theme == "Light" ? ApplicationTheme.Light : ApplicationTheme.Dark;
    }
}
