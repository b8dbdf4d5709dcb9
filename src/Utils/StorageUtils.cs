/*
 * Reports the app's storage locations: the internal files folder and, for each external volume,
 * its app folder, volume root, removable and emulated flags and mount state, all taken from
 * Android's per-volume external files folders.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;
using AndroidEnvironment = Android.OS.Environment;

namespace Babel.Android.Utils
{
    public static class StorageUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static string GetInternalStorageFilesPath() => global::Android.App.Application.Context.FilesDir.AbsolutePath;

        /// <summary>
        /// The first mounted SD card, or null.
        /// </summary>
        public static StorageInfo GetRemovableStorageInfo() => GetExternalStorageInfos().FirstOrDefault(s => s.IsSdCard);

        /// <summary>
        /// One entry per storage volume holding the app's external files folder: the phone's
        /// shared storage first, then SD cards.
        /// </summary>
        public static IEnumerable<StorageInfo> GetExternalStorageInfos()
        {
            var result = new List<StorageInfo>();
            // Passing null asks for the base folder; the array has one entry per volume, and an
            // entry is null when that volume is not available.
            var dirs = global::Android.App.Application.Context.GetExternalFilesDirs(null);
            foreach (var dir in dirs ?? new Java.IO.File[0])
            {
                if (dir == null) continue;

                try
                {
                    var path = dir.AbsolutePath;
                    // The volume root is the part before "/Android/data/", e.g.
                    // "/storage/emulated/0/Android/data/app/files" gives "/storage/emulated/0";
                    // when the marker is missing the whole path is kept.
                    var index = path.IndexOf("/Android/data/", System.StringComparison.Ordinal);
                    result.Add(new StorageInfo
                    {
                        FilesDir = dir,
                        FilesPath = path,
                        RootPath = index > 0 ? path.Substring(0, index) : path,
                        IsRemovable = AndroidEnvironment.InvokeIsExternalStorageRemovable(dir),
                        IsEmulated = AndroidEnvironment.InvokeIsExternalStorageEmulated(dir),
                        StorageState = AndroidEnvironment.GetExternalStorageState(dir)
                    });
                }
                catch (System.Exception e)
                {
                    // A volume whose details fail is logged and left out; the other volumes are
                    // still returned.
                    Logger.Error(e);
                }
            }

            return result;
        }
    }
}
