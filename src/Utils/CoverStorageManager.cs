/*
 * Stores cover images as files named by audiobook Guid, in a persistent art folder under the app's
 * files directory and a disposable art folder under its cache directory. One lazily created
 * instance serves all callers; its constructor creates the persistent folder, while the cache
 * folder is created again on each cache write. ClearCache removes cached files by their last write
 * time.
 */
using System;
using System.IO;

namespace Babel.Android.Utils
{
    public class CoverStorageManager
    {
        private static CoverStorageManager instance;
        /// <summary>
        /// Created on first access; later reads return the same instance.
        /// </summary>
        public static CoverStorageManager Instance => instance ?? (instance = new CoverStorageManager());

        public readonly string StoragePath = Path.Combine(global::Android.App.Application.Context.FilesDir.Path, "art");
        
        private readonly string cachePath = Path.Combine(global::Android.App.Application.Context.CacheDir.Path, "art");

        private CoverStorageManager()
        {
            DirectoryUtils.CreateDirectory(StoragePath);
        }

        public string[] GetAllFilePaths()
        {
            return StoragePath.GetFiles();
        }

        public string GetPath(Guid id)
        {
            // The file name is the Guid's default string form with no extension, which is what
            // CleanupManager parses back with Guid.TryParse.
            return Path.Combine(StoragePath, $"{id}");
        }

        public string GetPathIfExists(Guid id)
        {
            var path = GetPath(id);
            if (!File.Exists(path))
            {
                return null;
            }

            return path;
        }

        public string GetCachePath(Guid id)
        {
            return Path.Combine(cachePath, $"{id}");
        }

        public bool Exists(Guid id)
        {
            var path = GetPath(id);
            return File.Exists(path);
        }
        
        public bool CacheExists(Guid id)
        {
            var path = GetCachePath(id);
            return File.Exists(path);
        }

        public void Save(Guid id, byte[] data)
        {
            if (data == null)
            {
                return;
            }

            // WriteAllBytes replaces any existing cover for the same id.
            File.WriteAllBytes(GetPath(id), data);
        }

        public void Save(Guid id, Stream stream)
        {
            using (var fileStream = File.Create(GetPath(id)))
            {
                // Copies from the stream's current position to its end, and File.Create truncates
                // any existing file first.
                stream.CopyTo(fileStream);
            }
        }

        public void Cache(Guid id, byte[] data)
        {
            if (data == null)
            {
                return;
            }

            // The folder is created here rather than in the constructor, so every cache write
            // makes sure it exists.
            DirectoryUtils.CreateDirectory(cachePath);
            File.WriteAllBytes(GetCachePath(id), data);
        }

        public void Cache(Guid id, string path)
        {
            DirectoryUtils.CreateDirectory(cachePath);
            path.Copy(GetCachePath(id));
        }

        public void Save(Guid id, string path)
        {
            path.Copy(GetPath(id));
        }
        
        public void Remove(Guid id)
        {
            var path = GetPath(id);
            path.DeleteIfExists();
        }

        public void ClearCache(int hoursBack)
        {
            if (!DirectoryUtils.Exists(cachePath))
            {
                return;
            }

            // Files last written before now minus hoursBack hours are deleted; with hoursBack 24
            // at 12:00 UTC, anything written before 12:00 UTC the previous day goes, and hoursBack
            // 0 removes everything older than the current moment.
            var timeBack = DateTime.UtcNow.AddHours(-hoursBack);
            var files = DirectoryUtils.GetFiles(cachePath);
            foreach (var file in files)
            {
                var lastWrite = File.GetLastWriteTimeUtc(file);
                if (lastWrite < timeBack)
                {
                    file.Delete();
                }
            }
        }
    }
}
