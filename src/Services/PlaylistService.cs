/*
 * Keeps the playlist list in memory, loads it from a JSON file on first use of the class, and
 * rewrites the whole file after each change. AddOrUpdate and Delete save locally, record the
 * change through SyncService, then raise PlaylistsChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// Stores playlists locally as JSON in %LOCALAPPDATA%\Soundy\playlists.json
/// </summary>
public static class PlaylistService
{
    private static readonly string StoragePath;
    private static List<Playlist> _playlists = new();
    private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

    public static event Action? PlaylistsChanged;

    static PlaylistService()
    {
        StoragePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Soundy", "playlists.json");
        Load();
    }

    /// <summary>
    /// Returns the live list, not a copy, so changes a caller makes to it are saved by the next
    /// Save.
    /// </summary>
    public static List<Playlist> GetAllPlaylists() => _playlists;

    public static void Load()
    {
        try
        {
            if (File.Exists(StoragePath))
            {
                var json = File.ReadAllText(StoragePath);
                // A file holding JSON null gives an empty list.
                _playlists = JsonSerializer.Deserialize<List<Playlist>>(json) ?? new();
            }
        }
        catch (Exception ex)
        {
            // Only an existing file can fail to read: keep a copy of it before the next save overwrites it.
            App.AppLog("PlaylistService.Load failed: " + ex.Message);
            _playlists = new();
            // The backup name adds a timestamp suffix, for example
            // playlists.json.20240101120000.bak.
            try { File.Copy(StoragePath, StoragePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", true); }
            catch (Exception copyEx) { App.AppLog("PlaylistService.Load backup failed: " + copyEx.Message); }
        }
        // Raised on success, on failure and when no file exists.
        PlaylistsChanged?.Invoke();
    }

    public static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(StoragePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The whole list is rewritten each time; write errors are ignored, so changes then
            // live only in memory.
            File.WriteAllText(StoragePath, JsonSerializer.Serialize(_playlists, _jsonOpts));
        }
        catch { }
    }

    public static void AddOrUpdate(Playlist playlist)
    {
        if (playlist is null) return;
        // A blank Id gets a new 32-character hex Guid, so the playlist is added instead of
        // matching another blank entry.
        if (string.IsNullOrWhiteSpace(playlist.Id)) playlist.Id = Guid.NewGuid().ToString("N");
        int idx = _playlists.FindIndex(p => p.Id == playlist.Id);
        if (idx >= 0)
            _playlists[idx] = playlist;
        else
            _playlists.Add(playlist);

        Save();
        
        // Sync to server
        SyncService.RecordPlaylist(playlist);
        
        PlaylistsChanged?.Invoke();
    }

    public static void Delete(string id)
    {
        // An unknown id removes nothing, yet the file is still saved and the deletion is still
        // recorded.
        _playlists.RemoveAll(p => p.Id == id);
        Save();
        
        // Sync deletion to server
        SyncService.RecordPlaylistDeleted(id);
        
        PlaylistsChanged?.Invoke();
    }
}
