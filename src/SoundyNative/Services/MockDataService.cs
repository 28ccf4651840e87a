using System.Collections.Generic;
using System.Linq;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// Офлайн-данные приложения: список треков без сети (в начало его кладутся локальные файлы),
/// а также пустые по умолчанию подборки артистов и плейлистов для поиска без сервера.
/// </summary>
public static class MockDataService
{
    public static List<Track> Tracks { get; } = new();

    public static Track FeaturedTrack => Tracks.FirstOrDefault() ?? new Track();

    public static UserActivity Activity { get; } = new();

    public static List<Artist> Artists { get; } = new();

    public static List<Playlist> InitialPlaylists { get; } = new();
}
