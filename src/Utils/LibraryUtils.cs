using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Babel.Android.Utils.Storage;
using Babel.Android.Utils.Torrents;
using NLog;

namespace Babel.Android.Utils
{
    public static class LibraryUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Removes the books from the library with their covers; with deleteFiles also their
        /// files, and the download of a torrent no other book comes from.
        /// </summary>
        public static async Task Delete(List<AudiobookView> audiobooks, bool deleteFiles)
        {
            var database = AudiobooksDatabase.GetInstance();
            await database.DeleteAsync(audiobooks.Select(a => a.ID).ToList());

            foreach (var audiobook in audiobooks)
            {
                CoverStorageManager.Instance.Remove(audiobook.ID);
                if (!deleteFiles) continue;

                try
                {
                    AudiobookStorageManager.Instance.Delete(audiobook);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }

            if (!deleteFiles) return;

            var infoHashes = (await database.SelectInfoHashes()).ToHashSet();
            foreach (var infoHash in audiobooks.Select(a => a.InfoHash).Where(h => !string.IsNullOrEmpty(h) && !infoHashes.Contains(h)).Distinct())
            {
                DirectoryUtils.DeleteDirectory(TorrentStorageManager.Instance.GetSavePath(infoHash));
                TorrentStorageManager.Instance.GetTorrentFilePathIfExists(infoHash)?.DeleteIfExists();
            }
        }

        public static Task RemoveFromSeries(AudiobookSeriesView series, List<AudiobookView> audiobooks) =>
            AudiobooksDatabase.GetInstance().RemoveFromSeriesAsync(series.ID, audiobooks.Select(a => a.ID));
    }
}
