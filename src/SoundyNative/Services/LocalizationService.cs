/*
 * Holds the interface strings as RU/EN pairs in one dictionary with ordinal, case-sensitive keys,
 * and answers Get in the current language. SetLanguage is the only way to change that language. It
 * normalises the input, does nothing when the language is unchanged, and otherwise raises
 * LanguageChanged so subscribers re-read their texts through Get. A key absent from the table is
 * shown verbatim, so a missing entry appears on screen as its own key.
 */
using System;
using System.Collections.Generic;

namespace SoundyNative.Services;

/// <summary>
/// Строки интерфейса на русском и английском. Язык хранится в настройках;
/// смена языка поднимает <see cref="LanguageChanged"/>, и страницы перечитывают подписи.
/// </summary>
public static class LocalizationService
{
    // key → (RU, EN)
    private static readonly Dictionary<string, (string Ru, string En)> Strings = new(StringComparer.Ordinal)
    {
        ["Home"] = ("Главная", "Home"),
        ["Discover"] = ("Обзор", "Discover"),
        ["Search"] = ("Поиск", "Search"),
        ["Library"] = ("Медиатека", "Library"),
        ["LostMedia"] = ("Lost Media", "Lost Media"),
        ["Settings"] = ("Настройки", "Settings"),
        ["Playlists"] = ("Плейлисты", "Playlists"),
        ["LikedSongs"] = ("Любимые", "Liked songs"),
        ["History"] = ("История", "History"),
        ["NewPlaylist"] = ("Новый плейлист", "New playlist"),
        ["Queue"] = ("Очередь", "Queue"),
        ["NowPlaying"] = ("Сейчас играет", "Now playing"),
        ["UpNext"] = ("Далее", "Up next"),
        ["All"] = ("Все", "All"),
        ["DownloadedTracks"] = ("Загруженные", "Downloaded"),
        ["FollowedArtists"] = ("Артисты", "Artists"),
        ["SavedArtistProfiles"] = ("Сохранённые профили артистов", "Saved artist profiles"),
        ["FollowedArtistsEmpty"] = ("Вы ещё ни на кого не подписаны", "You don't follow anyone yet"),
        ["ArtistsSavedHint"] = ("Подписывайтесь на артистов на их странице — они появятся здесь", "Follow artists on their page and they will appear here"),
        ["FindArtists"] = ("Найти артистов", "Find artists"),
        ["OpenArtistProfile"] = ("Открыть профиль артиста", "Open artist profile"),
        ["RemoveFollowedArtist"] = ("Отписаться", "Unfollow"),
        ["Connected"] = ("Подключено", "Connected"),
        ["ListeningHistory"] = ("История прослушивания", "Listening history"),
        ["ClearHistory"] = ("Очистить историю", "Clear history"),
        ["MyWave"] = ("Моя волна", "My wave"),
        ["ArchivalRecord"] = ("АРХИВНАЯ ЗАПИСЬ", "ARCHIVAL RECORD"),
        ["LostMediaArchive"] = ("Архив утерянных и редких записей", "An archive of lost and rare recordings"),
        ["SystemDefaultDevice"] = ("По умолчанию Windows", "Windows default"),
        ["AudioOutput"] = ("Вывод звука", "Audio output"),
        ["PlayAll"] = ("Слушать", "Play"),
        ["General"] = ("Общие", "General"),
        ["Playback"] = ("Воспроизведение", "Playback"),
        ["AudioQuality"] = ("Качество звука", "Audio quality"),
        ["NetworkProxy"] = ("Сеть и прокси", "Network & proxy"),
        ["About"] = ("О программе", "About"),
        ["Autoplay"] = ("Автовоспроизведение", "Autoplay"),
        ["Crossfade"] = ("Плавный переход", "Crossfade"),
        ["VolumeNormalize"] = ("Нормализация громкости", "Normalize volume"),
        ["Lossless"] = ("Без потерь (FLAC)", "Lossless (FLAC)"),
        ["HighQuality"] = ("Высокое (320 кбит/с)", "High (320 kbps)"),
        ["NormalQuality"] = ("Обычное (160 кбит/с)", "Normal (160 kbps)"),
    };

    /// <summary>
    /// Starts as RU until SetLanguage is called; only "RU" and "EN" are ever stored, which is why
    /// the plain == checks below are enough.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "RU";

    /// <summary>
    /// Raised with a null sender because the class is static, and only when the language actually
    /// changes.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Kept apart from the dictionary; the Russian label is written in Cyrillic letters, so the two
    /// strings differ even though they look alike.
    /// </summary>
    public static string OkText => CurrentLanguage == "EN" ? "OK" : "ОК";

    public static void SetLanguage(string lang)
    {
        // Only a case-insensitive "EN" selects English: "en" becomes "EN", while null, "fr" or
        // anything else becomes "RU".
        var normalized = string.Equals(lang, "EN", StringComparison.OrdinalIgnoreCase) ? "EN" : "RU";
        // Skipping an unchanged language keeps subscribed pages from refreshing their captions for
        // nothing.
        if (normalized == CurrentLanguage) return;
        CurrentLanguage = normalized;
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Строка на текущем языке; неизвестный ключ возвращается как есть.</summary>
    public static string Get(string key)
        => Strings.TryGetValue(key, out var s) ? (CurrentLanguage == "EN" ? s.En : s.Ru) : key;
}
