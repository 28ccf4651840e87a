/*
 * Keeps a music folder beside the application, copies user-picked audio files, folders and zip
 * archives into it, and turns its top-level contents into Track objects. The other members reach
 * the folder through MusicFolderPath, which creates it when it is missing. Imports copy each audio
 * file under a free name together with same-named .lrc and .txt files. When anything was added,
 * they call SyncTracks, which rescans the folder and swaps the entries in MockDataService.Tracks
 * whose ids carry the "local_" prefix from StableLocalId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Models;

namespace SoundyNative.Services
{
    public static class LocalMusicService
    {
        /// <summary>
        /// The folder is checked on every read, so one deleted while the app runs is recreated on
        /// the next access. The README is only written right after creating the folder. Creation
        /// errors are swallowed, so the path is returned even if the folder does not exist.
        /// </summary>
        public static string MusicFolderPath
        {
            get
            {
                string folderPath = Path.Combine(AppContext.BaseDirectory, "Music");
                if (!Directory.Exists(folderPath))
                {
                    try
                    {
                        Directory.CreateDirectory(folderPath);
                        
                        // Создаем файл-инструкцию внутри папки
                        string readmePath = Path.Combine(folderPath, "README_ИНСТРУКЦИЯ.txt");
                        if (!File.Exists(readmePath))
                        {
                            File.WriteAllText(readmePath, "=== ПАПКА С МУЗЫКОЙ SOUNDY ===\r\n\r\nСюда вы можете скидывать свои любимые треки в форматах:\r\n- .mp3\r\n- .flac\r\n- .wav\r\n- .m4a\r\n- .ogg\r\n\r\nФормат названия файлов:\r\nИсполнитель - Название.mp3  (или просто Название.mp3)\r\n\r\nПри перезапуске или нажатии «Папка с музыкой» треки автоматически появятся в плеере!\r\n");
                        }
                    }
                    catch { }
                }
                return folderPath;
            }
        }

        public static void OpenMusicFolder()
        {
            try
            {
                string path = MusicFolderPath;
                // Quoting keeps a path that contains spaces as a single Explorer argument; a
                // failed start is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{path}\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Lists only the files directly in the folder, oldest creation time first, with
        /// case-insensitive extension matching. An exception returns the tracks collected so far
        /// instead of throwing.
        /// </summary>
        public static List<Track> ScanLocalTracks()
        {
            List<Track> scannedTracks = new List<Track>();
            try
            {
                string folder = MusicFolderPath;
                if (!Directory.Exists(folder)) return scannedTracks;

                HashSet<string> supportedExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".aac", ".wma"
                };

                List<string> files = Directory.GetFiles(folder)
                    .Where(f => supportedExts.Contains(Path.GetExtension(f)))
                    .OrderBy(f => File.GetCreationTime(f))
                    .ToList();

                // Проверяем файл обложки для альбома (cover.jpg или folder.jpg)
                string? albumCover = null;
                // The first of these names found becomes the cover for every track that has no
                // picture of its own.
                string[] coverNames = { "cover.jpg", "cover.png", "folder.jpg", "folder.png" };
                foreach (var name in coverNames)
                {
                    string coverPath = Path.Combine(folder, name);
                    if (File.Exists(coverPath))
                    {
                        albumCover = new Uri(coverPath).AbsoluteUri;
                        break;
                    }
                }

                foreach (var file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    string ext = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();

                    string artist = "Локальный трек";
                    string title = fileName;

                    // Если файл в формате "Артист - Название.mp3"
                    if (fileName.Contains(" - "))
                    {
                        // Splitting into at most two pieces keeps later separators in the title:
                        // "Queen - Bohemian Rhapsody - Live" gives artist "Queen" and title
                        // "Bohemian Rhapsody - Live". For a name like "Artist - " only one piece
                        // survives RemoveEmptyEntries, so the defaults stay.
                        string[] parts = fileName.Split(new[] { " - " }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2)
                        {
                            artist = parts[0].Trim();
                            title = parts[1].Trim();
                        }
                    }

                    // Ищем персональную обложку с таким же именем (например, mysong.jpg) или общую папочную
                    string coverUrl = albumCover ?? string.Empty;
                    // A same-named .jpg beats a .png; without either, the folder cover or an empty
                    // string stays.
                    string jpgCover = Path.Combine(folder, fileName + ".jpg");
                    if (File.Exists(jpgCover))
                    {
                        coverUrl = new Uri(jpgCover).AbsoluteUri;
                    }
                    else
                    {
                        string pngCover = Path.Combine(folder, fileName + ".png");
                        if (File.Exists(pngCover))
                        {
                            coverUrl = new Uri(pngCover).AbsoluteUri;
                        }
                    }

                    // Id is derived from the full path, so a file keeps its id across scans; every
                    // local track gets 180 seconds and the current year.
                    scannedTracks.Add(new Track
                    {
                        Id = StableLocalId(file),
                        Title = title,
                        Artist = artist,
                        Album = "Локальные файлы",
                        AudioUrl = file,
                        CoverUrl = coverUrl,
                        Duration = TimeSpan.FromSeconds(180),
                        DurationStr = "3:00",
                        Quality = $"{ext} AUDIO",
                        ReleaseDate = DateTime.Now.Year.ToString(),
                        Genre = "Локальный",
                        Color = "#8E1D2D",
                        IsDownloaded = true
                    });
                }
            }
            catch { }

            return scannedTracks;
        }

        /// <summary>
        /// Returns the number of audio tracks added, counting those extracted from zip files. A
        /// per-path try block lets a missing or unreadable file be skipped without stopping the
        /// rest. Other extensions are ignored, and SyncTracks runs once at the end, only if
        /// something was added.
        /// </summary>
        public static int ImportFiles(IEnumerable<string> paths)
        {
            int imported = 0;

            try
            {
                string folder = MusicFolderPath;

                foreach (string source in paths)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                            continue;

                        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (string.Equals(Path.GetExtension(source), ".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            imported += ImportArchive(source, folder);
                            continue;
                        }

                        if (!IsAudioFile(source))
                            continue;

                        // With "Song.mp3" already present the copy becomes "Song (1).mp3". The
                        // lyric files take the destination's name, so "Song.lrc" arrives as "Song
                        // (1).lrc" beside it, where LyricsService looks.
                        string destination = GetUniqueDestination(folder, Path.GetFileName(source));
                        File.Copy(source, destination, false);
                        CopySidecar(source, destination, ".lrc");
                        CopySidecar(source, destination, ".txt");
                        imported++;
                    }
                    catch
                    {
                    }
                }

                if (imported > 0)
                    SyncTracks();
            }
            catch
            {
            }

            return imported;
        }

        /// <summary>
        /// Collects audio and zip files recursively and passes them to ImportFiles; an empty or
        /// missing path, or any failure, gives 0.
        /// </summary>
        public static int ImportFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                return 0;

            try
            {
                return ImportFiles(EnumerateImportFiles(folderPath));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same extensions ScanLocalTracks accepts, so imported files show up in the next scan.
        /// </summary>
        private static readonly HashSet<string> AudioExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".aac", ".wma"
        };

        private static bool IsAudioFile(string path)
        {
            return AudioExtensions.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that fills the whole list before any copying
        /// begins. The music folder and everything under it are skipped, so importing one of its
        /// parents does not copy its own files back in. Unlistable directories and unreadable
        /// entries are skipped silently.
        /// </summary>
        private static IEnumerable<string> EnumerateImportFiles(string root)
        {
            List<string> files = new List<string>();
            Stack<string> pending = new Stack<string>();
            string fullMusicFolder = Path.GetFullPath(MusicFolderPath);
            pending.Push(Path.GetFullPath(root));

            while (pending.Count > 0)
            {
                string current = pending.Pop();
                if (IsSameOrInside(current, fullMusicFolder))
                    continue;

                string[] entries;
                try
                {
                    entries = Directory.GetFileSystemEntries(current);
                }
                catch
                {
                    continue;
                }

                foreach (string entry in entries)
                {
                    try
                    {
                        FileAttributes attributes = File.GetAttributes(entry);
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            // Пункты сети, ссылки и junction-ы могут быть циклическими или ненадежными
                            if ((attributes & FileAttributes.ReparsePoint) == 0)
                                pending.Push(entry);
                            continue;
                        }

                        if (IsAudioFile(entry) || string.Equals(Path.GetExtension(entry), ".zip", StringComparison.OrdinalIgnoreCase))
                            files.Add(entry);
                    }
                    catch
                    {
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Trailing separators are trimmed and a separator is appended to the parent before the
        /// prefix test. With parent C:\App\Music, the path C:\App\Music\Rock counts as inside but
        /// C:\App\Music2 does not.
        /// </summary>
        private static bool IsSameOrInside(string path, string parent)
        {
            string normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string normalizedParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return string.Equals(normalizedPath, normalizedParent, StringComparison.OrdinalIgnoreCase) ||
                   normalizedPath.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the archive's audio entries into the destination folder and returns how many
        /// succeeded. Zero-length entries, which include directory entries, are skipped. An error
        /// opening the archive reaches the caller's per-file catch, while an error on one entry
        /// loses only that entry.
        /// </summary>
        private static int ImportArchive(string archivePath, string destinationFolder)
        {
            int importedFromArchive = 0;
            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(archivePath))
            {
                foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Length <= 0 || !IsAudioFile(entry.FullName))
                        continue;

                    // Only the name part of the entry path is kept, so "Album/CD1/track.mp3" lands
                    // directly in the folder as "track.mp3", or as "track (1).mp3" if that name is
                    // taken.
                    string safeName = Path.GetFileName(entry.FullName);
                    if (string.IsNullOrWhiteSpace(safeName))
                        continue;

                    string destination = GetUniqueDestination(destinationFolder, safeName);
                    try
                    {
                        using (Stream source = entry.Open())
                        using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            source.CopyTo(target);

                        System.IO.Compression.ZipArchiveEntry? lrcEntry = FindArchiveSidecar(archive, entry.FullName, ".lrc");
                        System.IO.Compression.ZipArchiveEntry? txtEntry = FindArchiveSidecar(archive, entry.FullName, ".txt");
                        CopyArchiveSidecar(lrcEntry, Path.ChangeExtension(destination, ".lrc"));
                        CopyArchiveSidecar(txtEntry, Path.ChangeExtension(destination, ".txt"));
                        importedFromArchive++;
                    }
                    catch
                    {
                        // Deleting after a failure keeps half-written tracks out of the folder and
                        // out of the count.
                        try { if (File.Exists(destination)) File.Delete(destination); } catch { }
                    }
                }
            }

            return importedFromArchive;
        }

        /// <summary>
        /// Compares full entry paths case-insensitively, with backslashes treated as slashes: for
        /// "Album\a.mp3" it finds "Album/a.lrc", or returns null.
        /// </summary>
        private static System.IO.Compression.ZipArchiveEntry? FindArchiveSidecar(System.IO.Compression.ZipArchive archive, string audioEntryPath, string extension)
        {
            string expected = Path.ChangeExtension(audioEntryPath, extension).Replace('\\', '/');
            return archive.Entries.FirstOrDefault(entry =>
                string.Equals(entry.FullName.Replace('\\', '/'), expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Never overwrites an existing lyric file; a failed copy removes the partial target.
        /// </summary>
        private static void CopyArchiveSidecar(System.IO.Compression.ZipArchiveEntry? entry, string destination)
        {
            if (entry == null || File.Exists(destination))
                return;

            try
            {
                using (Stream source = entry.Open())
                using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    source.CopyTo(target);
            }
            catch
            {
                try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            }
        }

        /// <summary>
        /// Suffixes go on the original base name and are not stacked: with "a.mp3" and "a (1).mp3"
        /// present, "a.mp3" yields "a (2).mp3". Only the audio name is checked.
        /// </summary>
        private static string GetUniqueDestination(string folder, string fileName)
        {
            string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            string destination = Path.Combine(folder, fileName);
            int suffix = 1;
            while (File.Exists(destination))
            {
                destination = Path.Combine(folder, $"{nameWithoutExtension} ({suffix}){extension}");
                suffix++;
            }
            return destination;
        }

        /// <summary>
        /// Skips when the source has no such file or the destination already has one; copy errors
        /// are ignored, so lyrics never fail an import.
        /// </summary>
        private static void CopySidecar(string sourceAudio, string destinationAudio, string extension)
        {
            string source = Path.ChangeExtension(sourceAudio, extension);
            string destination = Path.ChangeExtension(destinationAudio, extension);
            if (!File.Exists(source) || File.Exists(destination))
                return;

            try { File.Copy(source, destination, false); } catch { }
        }

        /// <summary>
        /// Uppercasing makes paths that differ only in case share an id. The first 12 bytes of the
        /// SHA-256 digest give 24 lowercase hex characters.
        /// </summary>
        private static string StableLocalId(string path)
        {
            string normalized = Path.GetFullPath(path).ToUpperInvariant();
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            return "local_" + Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant();
        }

        /// <summary>
        /// Removes every "local_" entry and inserts the fresh scan at the front, in scan order. An
        /// empty scan returns before removing anything, so previously listed local tracks remain.
        /// </summary>
        public static void SyncTracks()
        {
            try
            {
                List<Track> localTracks = ScanLocalTracks();
                if (localTracks.Count == 0) return;

                // Удаляем старые локальные треки из внутреннего кэша MockDataService
                MockDataService.Tracks.RemoveAll(t => t.Id.StartsWith("local_"));

                // Добавляем актуальные локальные треки в самое начало списка
                MockDataService.Tracks.InsertRange(0, localTracks);
            }
            catch { }
        }
    }
}
