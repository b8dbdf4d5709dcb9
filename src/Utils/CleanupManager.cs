/*
 * Removes leftovers of torrent downloads and cover images that the audiobook database no longer
 * accounts for. Each routine compares what TorrentStorageManager or CoverStorageManager finds on
 * disk with what the shared database instance records, and deletes the difference. A downloaded
 * file counts as unprocessed when it exists on disk but its path is not among the file paths
 * stored for its info hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Babel.Android.Utils.Torrents;
using Babel.Android.ViewModels;
using Microsoft.AppCenter.Analytics;

namespace Babel.Android.Utils
{
    public class CleanupManager
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();

        public void CleanupTorrentStorage()
        {
            var dirsToDelete = TorrentStorageManager.Instance.ScanEmptyDirectories();
            foreach (var dir in dirsToDelete)
            {
                Logger.Debug($"TorrentStorage EMPTY DIR] {dir} ");
                dir.DeleteDirectory();
            }
        }

        /// <summary>
        /// Candidates are torrent files whose save path no longer exists, minus any whose path
        /// contains an info hash still in the database.
        /// </summary>
        public async Task CleanupTorrentFiles()
        {
            var torrentIdPaths = TorrentStorageManager.Instance.GetTorrentFilePaths();
            var torrentFilePaths = new List<string>();
            foreach (var infoHash in torrentIdPaths.Keys)
            {
                var torrentSavePath = TorrentStorageManager.Instance.GetSavePath(infoHash);
                if (!torrentSavePath.Exists())
                {
                    torrentFilePaths.Add(torrentIdPaths[infoHash]);
                }
            }

            var infoHashes = await database.SelectInfoHashes();
            // Matching is by substring, so if the save path for hash abc is missing but the
            // database still lists abc, every candidate path containing abc is kept.
            foreach (var infoHash in infoHashes)
                torrentFilePaths.RemoveAll(p => p.Contains(infoHash));

            foreach (var filePath in torrentFilePaths)
            {
                Logger.Debug($"TorrentFiles REMOVE] {filePath} ");
                filePath.Delete();
            }
        }

        public async Task<List<string>> CheckUnprocessedDownloads(Context context)
        {
            var unprocessedInfoHashes = new List<string>();

            // Hashes are checked one after another, each awaiting its database lookup before the
            // next starts.
            var infoHashes = TorrentStorageManager.Instance.GetInfoHashes();
            foreach (var infoHash in infoHashes)
            {
                var hasUnprocessedFiles = await HasUnprocessedFiles(infoHash);
                if (hasUnprocessedFiles)
                {
                    unprocessedInfoHashes.Add(infoHash);
                }
            }

            return unprocessedInfoHashes;
        }
             
        public async Task<bool> HasUnprocessedFiles(string infoHash)
        {
            var downloadedFiles = TorrentStorageManager.Instance.GetDownloadedFiles(infoHash);
            // A missing or empty file list returns false without querying the database.
            if (downloadedFiles == null || downloadedFiles.Count == 0)
                return false;

            var filePaths = await database.SelectFilePaths(infoHash);
            foreach (var filePath in downloadedFiles)
            {
                // A file is unprocessed only if the database lacks its path and it is still on
                // disk, so recorded paths and already deleted files never count.
                if (!filePaths.Contains(filePath) && File.Exists(filePath))
                    return true;
            }

            return false;
        }
        
        public async Task RemoveUnprocessedFiles(string infoHash, CancellationToken cancellationToken)
        {
            var unprocessed = new List<string>();

            try
            {
                var files = TorrentStorageManager.Instance.GetDownloadedFiles(infoHash);
                var filePaths = await database.SelectFilePaths(infoHash);
                foreach (var f in files)
                {
                    // Cancellation returns at once: files handled so far stay deleted and the
                    // analytics step is skipped.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    var exists = filePaths.Contains(f);
                    if (!exists && File.Exists(f))
                    {
                        // Every unprocessed file is deleted, but only audio files are collected
                        // for the analytics event.
                        var isAudio = f.HasExtension(MetadataManager.AudioExtensions);
                        if (isAudio)
                        {
                            unprocessed.Add(f);
                        }

                        FileUtils.Delete(f);
                        Logger.Debug("[RemoveUnprocessedFiles] Deleted {0}", f);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            try
            {
                // Runs even after a failure in the block above, reporting any audio files
                // collected before it.
                if (unprocessed.Any())
                    Analytics.TrackEvent("[UNPROCESSED_AUDIO_FILES]");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public async Task CleanupCoverStorage()
        {
            try
            {
                var toDelete = new List<string>();
                foreach (var file in CoverStorageManager.Instance.StoragePath.GetFiles())
                {
                    var fileName = Path.GetFileName(file);
                    // The && short-circuits, so a name that is not a Guid, such as notes.txt, is
                    // marked for deletion without a database query.
                    var isValid = Guid.TryParse(fileName, out var id) && await database.Exists<Models.Audiobook>(id);
                    if (!isValid)
                    {
                        toDelete.Add(file);
                    }
                }

                // Deletion waits until the whole directory has been scanned, and the event is
                // tracked only when at least one file is removed.
                if (toDelete.Any())
                {
                    Logger.Debug($"{nameof(CleanupCoverStorage)}: {toDelete.Count}");
                    toDelete.ForEach(FileUtils.Delete);
                    Analytics.TrackEvent(nameof(CleanupCoverStorage));
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
