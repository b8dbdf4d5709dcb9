/*
 * Decides where torrent data lives on the device and answers questions about what is stored there.
 * Each download root is a "data" directory: one in internal storage, one on the removable card if
 * present, and one on any other SD card. Paths and scans use only Storage, the root chosen by the
 * DownloadToSdCard preference. Under it, each torrent has a directory named by its info hash and a
 * sibling "<infoHash>.torrent" file, and files still downloading carry the ".srpart" suffix.
 * Storages is read only by the validation methods, which look for leftover data on the other
 * roots.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using AndroidX.Lifecycle;
using Babel.Android.Utils.Storage;
using Java.IO;
using Path = System.IO.Path;

// ReSharper disable once CheckNamespace
namespace Babel.Android.Utils.Torrents
{
    public class TorrentStorageManager
    {
        private const string PARTIAL_FILE_EXTENSION = ".srpart";
        private const string DOWNLOADS_DIRECTORY_NAME = "data";
        private const string DOWNLOAD_TO_SD_CARD = "DOWNLOAD_TO_SD_CARD";

        private TorrentStorageManager()
        {
            Preferences = Application.Context.GetSharedPreferences(typeof(TorrentStorageManager).FullName, FileCreationMode.Private);

            // The internal root is created unconditionally and is always the first entry of
            // Storages.
            InternalStorage = DirectoryUtils.CreateDirectory(Path.Combine(StorageUtils.GetInternalStorageFilesPath(), DOWNLOADS_DIRECTORY_NAME));

            var directories = new List<File> {InternalStorage};

            // Any failure in removable storage discovery is reported. It leaves only the internal
            // root and keeps RemovableStorage null.
            try
            {
                var removableStorageInfo = StorageUtils.GetRemovableStorageInfo();
                if (removableStorageInfo != null)
                {
                    RemovableStorage = DirectoryUtils.CreateDirectory(Path.Combine(removableStorageInfo.FilesPath, DOWNLOADS_DIRECTORY_NAME));
                    directories.Add(RemovableStorage);

                    // Other SD cards are looked for only when a removable storage exists. The
                    // removable path itself is skipped so it is not listed twice.
                    var additionalSdCards = from s in StorageUtils.GetExternalStorageInfos() where s.IsSdCard && s.FilesPath != removableStorageInfo.FilesPath select DirectoryUtils.CreateDirectory(Path.Combine(s.FilesPath, DOWNLOADS_DIRECTORY_NAME));
                    directories.AddRange(additionalSdCards);
                }
            }
            catch (System.Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            }

            Storages = directories.ToArray();
        }

        public static TorrentStorageManager Instance { get; } = new TorrentStorageManager();

        private ISharedPreferences Preferences { get; }
        private File InternalStorage { get; }
        private File RemovableStorage { get; }
        private File[] Storages { get; }

        public bool HasRemovableStorage => RemovableStorage != null;

        /// <summary>
        /// Re-evaluated on every access, so toggling DownloadToSdCard immediately redirects every
        /// path and scan below. The preference is ignored when there is no removable root.
        /// </summary>
        public File Storage => DownloadToSdCard && RemovableStorage != null ? RemovableStorage : InternalStorage;

        public bool DownloadToSdCard
        {
            get
            {
                return Preferences.GetBoolean(DOWNLOAD_TO_SD_CARD, false);
            }
            set
            {
                Preferences.Edit().PutBoolean(DOWNLOAD_TO_SD_CARD, value).Commit();
            }
        }

        public List<string> GetInfoHashes()
        {
            // Info hashes are the names of the directories directly under the active root.
            var infoHashes = DirectoryUtils.GetDirectories(Storage).Select(directory => directory.Name).ToList();
            return infoHashes.Distinct().ToList();
        }

        public string GetSavePath(string infoHash)
        {
            return Path.Combine(Storage.AbsolutePath, infoHash);
        }

        public string GetTorrentFilePath(string infoHash)
        {
            // Returns null for a null or empty hash; for "abc" the result is "<root>/abc.torrent".
            return !string.IsNullOrEmpty(infoHash) ? Path.Combine(Storage.AbsolutePath, infoHash + ".torrent") : null;
        }

        public string GetTorrentFilePathIfExists(string infoHash)
        {
            var path = GetTorrentFilePath(infoHash);

            if (!FileUtils.Exists(path))
                return null;

            return path;
        }

        public Dictionary<string, string> GetTorrentFilePaths()
        {
            // Keys are file names without their extension, so "abc.torrent" maps "abc" to its full
            // path.
            return (from file in DirectoryUtils.GetFiles(Storage.AbsolutePath) where DataUtils.GetExtension(file) == ".torrent" select file)
                .ToDictionary(file => Path.GetFileNameWithoutExtension(file), file => file);
        }

        public List<string> GetDownloadedFiles(string infoHash)
        {
            // Splits a torrent's files by the partial suffix: this method keeps finished files,
            // and GetIncompleteFiles keeps the rest.
            return GetTorrentFiles(infoHash).Select(f => f.AbsolutePath)
                .Where(p => !IsIncomplete(p)).ToList();
        }

        public List<string> GetIncompleteFiles(string infoHash)
        {
            return GetTorrentFiles(infoHash).Select(f => f.AbsolutePath)
                .Where(IsIncomplete).ToList();
        }

        private IEnumerable<File> GetTorrentFiles(string infoHash)
        {
            try
            {
                // Any failure listing the save directory is reported and yields an empty list, so
                // both callers then return empty results.
                return DirectoryUtils.GetAllFiles(new File(GetSavePath(infoHash)));
            }
            catch (System.Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                return new List<File>();
            }
        }

        public List<File> GetInvalidStorages()
        {
            try
            {
                return Storages.Where(s => !ValidateStorage(s)).ToList();
            }
            catch (System.Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                return new List<File>();
            }
        }

        public bool ValidateStorage()
        {
            try
            {
                // True only when every root passes. If enumeration throws, the error is reported
                // and the storage is treated as valid.
                return Storages.All(ValidateStorage);
            }
            catch (System.Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                return true;
            }
        }

        private bool ValidateStorage(File s)
        {
            try
            {
                // A root passes when it is null, is the active root, is missing, or holds no
                // files, so only an inactive root that still contains files fails. Errors also
                // count as a pass.
                return s == null || s.AbsolutePath == Storage.AbsolutePath || !s.Exists() || !DirectoryUtils.GetAllFiles(s).Any();
            }
            catch (System.Exception e)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                return true;
            }
        }

        public List<string> ScanUnfinishedTorrents()
        {
            var infoHashes = new List<string>();
            var directories = DirectoryUtils.GetDirectories(Storage);

            foreach (var d in directories)
            {
                var infoHash = d.Name;
                var files = DirectoryUtils.GetAllFiles(d);
                // A directory counts as unfinished when at least one file returned for it ends in
                // the partial suffix.
                var unfinished = files.Any(f => IsIncomplete(f.AbsolutePath));

                if (unfinished)
                {
                    infoHashes.Add(infoHash);
                }
            }

            return infoHashes.Distinct().ToList();
        }

        public List<string> ScanEmptyDirectories()
        {
            var paths = new List<string>();
            var directories = DirectoryUtils.GetDirectories(Storage);

            foreach (var d in directories)
            {
                var files = DirectoryUtils.GetAllFiles(d);
                // Directories for which GetAllFiles returns nothing are collected by absolute
                // path.
                if (files.Count == 0)
                {
                    paths.Add(d.AbsolutePath);
                }
            }

            return paths;
        }

        public static bool IsIncomplete(string path)
        {
            // Case-sensitive suffix test, so "x.SRPART" is not treated as partial.
            return path.EndsWith(PARTIAL_FILE_EXTENSION);
        }

        public static string AddPartialExtension(string path)
        {
            // Both helpers are idempotent. Adding turns "a.mkv" into "a.mkv.srpart" only once, and
            // removing strips exactly the suffix length to give "a.mkv" back. Paths without the
            // suffix are returned unchanged by removal.
            return !IsIncomplete(path) ? path + PARTIAL_FILE_EXTENSION : path;
        }

        public static string RemovePartialExtension(string path)
        {
            return !IsIncomplete(path) ? path : path.Substring(0, path.Length - PARTIAL_FILE_EXTENSION.Length);
        }
    }
}
