using System;
using System.IO;
using System.Text.Json;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// Хранилище настроек: %LOCALAPPDATA%\Soundy\settings.json. Нет файла или он повреждён —
/// настройки по умолчанию.
/// </summary>
public static class SettingsService
{
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    private static bool _loaded;

    public static string SettingsFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "settings.json");

    public static AppSettings Settings { get; private set; } = new();

    public static void Initialize() => Load();

    /// <summary>Читает файл один раз за запуск; повторные вызовы ничего не делают.</summary>
    public static void Load()
    {
        lock (_lock)
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (File.Exists(SettingsFilePath))
                    Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath)) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                Settings = new AppSettings();
                App.AppLog("Settings file unreadable, using defaults: " + ex.Message);
            }
        }
    }

    public static void Save()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(Settings, _json));
            }
            catch (Exception ex)
            {
                App.AppLog("Settings save failed: " + ex.Message);
            }
        }
    }

    /// <summary>Заменяет все настройки разом (импорт, откат изменений) и сохраняет их.</summary>
    public static void ReplaceAll(AppSettings settings)
    {
        lock (_lock) Settings = settings ?? new AppSettings();
        Save();
    }

    /// <summary>
    /// Принадлежат ли настройки этого устройства текущему аккаунту: ещё ни к какому не привязаны
    /// или привязаны к нему. Только тогда после входа подтягиваются облачные настройки.
    /// </summary>
    public static bool IsCurrentAccountLinked()
    {
        var linked = Settings.LinkedAccountId;
        return string.IsNullOrEmpty(linked) || string.Equals(linked, AuthService.Current?.Id, StringComparison.Ordinal);
    }
}
