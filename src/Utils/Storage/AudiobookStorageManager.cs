/*
 * Answers file questions about audiobooks and keeps the list of folders scanned at startup. The
 * public singleton forwards every call to the nested static FileStorageManager, which works on
 * local file paths through System.IO and Java.IO. A book exists only when all of its listed files
 * do, and its cover is the largest image file in its directory. The scan list is stored in
 * App.PreferencesManager.ScanOnStartup and kept free of nesting: adding a folder under a listed
 * one is ignored, and adding a parent drops its listed children.
 */
using System;
using System.IO;
using NLog;
using System.Linq;
using System.Collections.Generic;

using Babel.Android.Models;

using Uri = Android.Net.Uri;

namespace Babel.Android.Utils.Storage
{
    public partial class AudiobookStorageManager
    {
        static AudiobookStorageManager instance;
        public static AudiobookStorageManager Instance => instance ?? (instance = new AudiobookStorageManager());

        private AudiobookStorageManager() { }

        public Uri GetUriIfExists(AudiobookFile file) => FileStorageManager.GetUriIfExists(file);
        public IEnumerable<AudiobookView> FilterExisting(IEnumerable<AudiobookView> audiobooks) => FileStorageManager.FilterExisting(audiobooks);
        public bool Exists(AudiobookView audiobook) => FileStorageManager.Exists(audiobook);
        public bool CanDelete(AudiobookView audiobook) => FileStorageManager.CanDelete(audiobook);
        public void Delete(AudiobookView audiobook) => FileStorageManager.Delete(audiobook);

        public Uri FindCover(Audiobook audiobook) => FileStorageManager.FindCover(audiobook);

        public List<MediaWrapper> FindAudioFiles(MediaWrapper wrapper) => FileStorageManager.FindAudioFiles(wrapper);

        public List<MediaWrapper> GetFoldersToScan() => FileStorageManager.GetFoldersToScan();
        public void AddFolderToScan(Uri uri) => FileStorageManager.AddFolderToScan(uri.Path);
        public void RemoveFolderToScan(string path) => FileStorageManager.RemoveFolderToScan(path);

        private static partial class FileStorageManager
        {
            private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            /// <summary>
            /// file.Uri is used as a file-system path, and null comes back when nothing is there.
            /// </summary>
            public static Uri GetUriIfExists(AudiobookFile file) => File.Exists(file.Uri)? Uri.FromFile(new Java.IO.File(file.Uri)) : null;
            public static IEnumerable<AudiobookView> FilterExisting(IEnumerable<AudiobookView> audiobooks) => audiobooks.Where(Exists);
            /// <summary>
            /// A null or empty file list counts as missing, and a single absent file marks the
            /// whole book missing.
            /// </summary>
            public static bool Exists(AudiobookView audiobook) 
                => audiobook.Files != null && 
                    audiobook.Files.Length != 0 && 
                    audiobook.Files.All(File.Exists);
            public static bool CanDelete(AudiobookView audiobook) {
                try
                {
                    // Write access is judged by the first file alone; a null Files throws inside
                    // the try and yields false.
                    string filePath = audiobook.Files.FirstOrDefault();
                    return filePath != null && new Java.IO.File(filePath).CanWrite();
                }
                catch
                {
                    return false;
                }
            }
            public static void Delete(AudiobookView audiobook) {
                foreach (string path in audiobook.Files)
                    path.DeleteIfExists();
            }

            public static Uri FindCover(Audiobook audiobook)
            {
                try
                {
                    string filePath = audiobook.GetDirectory();
                    if (string.IsNullOrEmpty(filePath))
                        return null;

                    Java.IO.File directory = new Java.IO.File(filePath);
                    Java.IO.File[] files = directory.ListFiles();
                    // Files are sorted by size, largest first, and the first one whose path
                    // matches MetadataManager.ImageExtensions is taken; e.g. a 40 KB cover.jpg
                    // loses to a 200 KB folder.png. ListFiles can return null, which makes the
                    // result null.
                    Java.IO.File largestCover = files?
                            .Where(f => f.IsFile)
                            .OrderByDescending(f => f.Length())
                            .FirstOrDefault(f => f.AbsolutePath.HasExtension(MetadataManager.ImageExtensions));

                    return largestCover == null ? null : Uri.FromFile(largestCover);
                }
                catch
                {
                    // Any failure while reading the directory means no cover.
                    return null;
                }
            }

            public static List<MediaWrapper> FindAudioFiles(MediaWrapper wrapper)
            {
                List<Java.IO.File> files = new List<Java.IO.File>();

                // The overload that takes a list fills files, starting from the wrapper's path.
                FindAudioFiles(new Java.IO.File(wrapper.Path), files);

                // Distinct
                files = files
                  .GroupBy(p => p.AbsolutePath)
                  .Select(g => g.First())
                  .ToList();

                return files
                    .Select(MediaWrapper.From)
                    .ToList();
            }

            /// <summary>
            /// The stored list is deduplicated, narrowed to directories that exist, and sorted; an
            /// unset preference gives an empty list. Missing folders vanish from the stored list
            /// only when Add or Remove writes this filtered result back.
            /// </summary>
            public static List<MediaWrapper> GetFoldersToScan() => App.PreferencesManager.ScanOnStartup?
                .Distinct()
                .Where(DirectoryUtils.Exists)
                .OrderBy(d => d)
                .Select(MediaWrapper.From)
                .ToList() 
                ?? new List<MediaWrapper>();

            public static void AddFolderToScan(string path)
            {
                // Close descendants
                List<string> folders = GetFoldersToScan().Select(w => w.Path).ToList();
                // A copy is iterated so that removing descendants from folders is allowed inside
                // the loop.
                foreach (string ancestorPath in folders.ToList())
                {
                    if (path == ancestorPath) // There is an ancestor
                        return;

                    // The trailing separator keeps /music2 from counting as inside /music; with
                    // /music listed, adding /music/jazz returns here and nothing is saved.
                    if (path.StartsWith(ancestorPath + Path.DirectorySeparatorChar)) // There is an ancestor
                        return;

                    // e.g. with /music/jazz listed, adding /music removes it, and only /music is
                    // saved.
                    if (ancestorPath.StartsWith(path + Path.DirectorySeparatorChar)) // There is a descendant
                        folders.Remove(ancestorPath);
                }

                folders.Add(path);
                App.PreferencesManager.ScanOnStartup = folders.Distinct().ToList();
            }
            public static void RemoveFolderToScan(string path)
            {
                List<string> result = GetFoldersToScan().Select(w => w.Path).ToList();
                // Only exact string matches are removed, so a path that differs by a trailing
                // separator stays in the list.
                result.RemoveAll(i => i == path);
                App.PreferencesManager.ScanOnStartup = result.Distinct().ToList();
            }
        }
    }
}
