/*
 * Wraps Java.IO.File and System.IO calls for directory work: checking existence, creating nested
 * folders, deleting recursively, and listing direct files, direct subdirectories or every file in
 * a tree. The listing helpers turn the null that ListFiles returns for unreadable or non-directory
 * paths into an empty result, so callers can iterate without checks. The string overloads of
 * DeleteDirectory and GetFiles build a Java.IO.File and delegate to the File overloads.
 */
using Android.OS;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Babel.Android.Utils
{
    public static class DirectoryUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static bool Exists(this string path)
        {
            return Directory.Exists(path);
        }

        public static Java.IO.File CreateDirectory(string path)
        {
            var directory = new Java.IO.File(path);

            // Mkdirs also creates missing parent folders; its boolean result is not checked.
            directory.Mkdirs();

            return directory;
        }

        public static void DeleteDirectory(this string path)
        {
            DeleteDirectory(new Java.IO.File(path));
        }

        public static string[] GetFiles(this string path)
        {
            return GetFiles(new Java.IO.File(path)).Select(f => f.AbsolutePath).ToArray();
        }

        public static void DeleteDirectory(this Java.IO.File file)
        {
            // Deletion is depth-first: children are removed before the directory itself, since
            // File.Delete removes only empty directories. ListFiles returns null for a plain file,
            // which ends the recursion there.
            var files = file.ListFiles();

            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    var f = files[i];
                    DeleteDirectory(f);
                }
            }

            // The existence check makes a path that never existed a no-op.
            if (file.Exists())
            {
                file.Delete();
            }
        }

        public static Java.IO.File[] GetFiles(this Java.IO.File file)
        {
            // The null-conditional keeps null for a non-directory, and the next step turns that
            // into an empty array.
            var files = file.ListFiles()?.Where(f => f.IsFile).ToArray();

            if (files == null)
            {
                files = Array.Empty<Java.IO.File>();
            }

            return files;
        }

        public static Java.IO.File[] GetDirectories(this Java.IO.File file)
        {
            var directories = file.ListFiles()?.Where(f => f.IsDirectory).ToArray();

            if (directories == null)
            {
                directories = Array.Empty<Java.IO.File>();
            }

            return directories;
        }

        public static List<Java.IO.File> GetAllFiles(this Java.IO.File file)
        {
            var result = new List<Java.IO.File>();

            GetAllFiles(file, result);

            return result;
        }

        /// <summary>
        /// Recurses into every entry that is not a file and appends files to the shared list. An
        /// exception is logged and ends only the listing at the level where it was thrown; files
        /// already collected stay, and the parent levels carry on.
        /// </summary>
        private static void GetAllFiles(Java.IO.File file, ICollection<Java.IO.File> result)
        {
            try
            {
                var files = file.ListFiles();

                if (files == null)
                {
                    return;
                }

                for (int i = 0; i < files.Length; i++)
                {
                    var f = files[i];
                    if (f.IsFile)
                    {
                        result.Add(f);
                    }
                    else
                    {
                        GetAllFiles(f, result);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
