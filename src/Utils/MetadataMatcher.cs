/*
 * Finds where an audiobook's stored files now sit on the device by looking for audio files with
 * matching sizes, relative layout and tags. Initialize scans the given folders once and indexes
 * the audio files it finds by byte size. Match must come after it, and for one audiobook returns a
 * map from each stored AudiobookFile to its found location, or null when nothing needs relinking
 * or nothing fits. A candidate root directory is derived from one sample file, then checked so
 * that every file exists under it at the same relative path and size, and finally confirmed by
 * comparing the sample's parsed tags and duration.
 */
using Babel.Android.Models;
using Babel.Android.Utils.Storage;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Babel.Android.Utils
{
    public class MetadataMatcher
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        readonly MetadataManager metadataManager = new MetadataManager();

        /// <summary>
        /// Stays null until Initialize completes. If the scan fails or is cancelled it remains
        /// null, and Match then returns null.
        /// </summary>
        Dictionary<long, List<MediaWrapper>> audioFilesCache;

        public async Task Initialize(List<MediaWrapper> folders, CancellationToken cancellationToken)
        {
            try
            {
                audioFilesCache = await Task.Run(() =>
                {
                    var audioFiles = new List<MediaWrapper>();

                    foreach (var folder in folders)
                    {
                        audioFiles.AddRange(AudiobookStorageManager.Instance.FindAudioFiles(folder));
                    }

                    // Files of equal byte length share one list, so each lookup by size is a
                    // single dictionary hit.
                    return audioFiles.GroupBy(af => af.Size).ToDictionary(g => g.Key, g => g.ToList());
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            { }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public async Task<Dictionary<AudiobookFile, MediaWrapper>> Match(AudiobookView view, CancellationToken cancellationToken)
        {
            try
            {
                if (audioFilesCache == null)
                {
                    // This exception is caught below, logged, and turned into a null result.
                    throw new Exception("Not initialized.");
                }

                // An audiobook with a non-empty InfoHash is skipped and gets null.
                if (!string.IsNullOrEmpty(view.InfoHash))
                {
                    return null;
                }

                var result = await Match(audioFilesCache, view.ID, cancellationToken);

                return cancellationToken.IsCancellationRequested ? null : result;
            }
            catch (OperationCanceledException)
            { }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        private async Task<Dictionary<AudiobookFile, MediaWrapper>> Match(IReadOnlyDictionary<long, List<MediaWrapper>> audioFiles, Guid audiobookId, CancellationToken cancellationToken)
        {
            var audiobookFiles = await AudiobooksDatabase.GetInstance().GetAudiobookFiles(audiobookId);

            // If every stored file is still found at its recorded Uri with the same size, nothing
            // needs relinking. An audiobook with no files also counts as matched, which keeps the
            // First call below from running on an empty list.
            var alreadyMatched = audiobookFiles.All(af => audioFiles.ContainsKey(af.Filesize) && audioFiles[af.Filesize].Any(w => w.Path == af.Uri));

            if (alreadyMatched)
            {
                return null;
            }

            var originalDirectory = DataUtils.GetDirectory(audiobookFiles.Select(f => f.Uri).ToArray());

            // Each file's path below the common directory, from Substring; for example, with
            // directory /a/Book, /a/Book/CD1/01.mp3 keeps /CD1/01.mp3.
            var relativePaths = audiobookFiles.ToDictionary(f => f.ID, f => f.Uri.Substring(originalDirectory.Length));

            // The sample is the file whose Album + Artist + AlbumArtist sorts last. An empty
            // string sorts first, so a file with any tags comes before one with none.
            var sampleFile = audiobookFiles.OrderByDescending(f => f.Album + f.Artist + f.AlbumArtist).First();

            if (!audioFiles.ContainsKey(sampleFile.Filesize))
            {
                return null;
            }

            // Candidates must have the sample's size and a path ending in the sample's relative
            // path.
            var todo = audioFiles[sampleFile.Filesize].Where(mw => mw.Path.EndsWith(relativePaths[sampleFile.ID])).ToList();

            foreach (var candidate in todo)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                // Removing the relative path leaves the candidate root; for example,
                // /b/Book/CD1/01.mp3 minus /CD1/01.mp3 gives /b/Book.
                var candidateDirectory = candidate.Path.Substring(0, candidate.Path.Length - relativePaths[sampleFile.ID].Length);

                // Every stored file must have a same-size found file at candidate root plus its
                // relative path; otherwise the next candidate is tried.
                var basicMatch = audiobookFiles.All(af => audioFiles.ContainsKey(af.Filesize) && audioFiles[af.Filesize].Any(mw => mw.Path == candidateDirectory + relativePaths[af.ID]));

                if (!basicMatch)
                {
                    continue;
                }

                // Only the sample's counterpart is parsed, once for each candidate that passed the
                // path check.
                var file = await metadataManager.ParseFile(candidate);

                if (!AreMetadataEqual(sampleFile, file))
                {
                    continue;
                }

                var files = new Dictionary<AudiobookFile, MediaWrapper>();

                foreach (var af in audiobookFiles)
                {
                    // First cannot fail here, because the check above already found a file at each
                    // of these paths.
                    files.Add(af, audioFiles[af.Filesize].First(mw => mw.Path == candidateDirectory + relativePaths[af.ID]));
                }

                return cancellationToken.IsCancellationRequested ? null : files;
            }

            return null;
        }

        static bool AreMetadataEqual(AudiobookFile file0, AudiobookFile file1)
        {
            // Tags are compared after trimming, with null and empty treated alike, and durations
            // must be less than one second apart.
            return AreEqualOrNull(file0.Album, file1.Album) && AreEqualOrNull(file0.Artist, file1.Artist) && AreEqualOrNull(file0.AlbumArtist, file1.AlbumArtist) &&
                Math.Abs(file0.Duration.TotalSeconds - file1.Duration.TotalSeconds) < 1d;
        }

        
        public static bool AreEqualOrNull(string a, string b)
        {
            a = a?.Trim();
            b = b?.Trim();

            // A non-empty a needs an exact, case-sensitive match; an empty or null a matches only
            // an empty or null b. For example, " X " equals "X", and null equals "".
            if (!string.IsNullOrEmpty(a))
            {
                return a == b;
            }

            return string.IsNullOrEmpty(b);
        }
    }
}
