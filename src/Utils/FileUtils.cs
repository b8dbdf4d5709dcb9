/*
 * File helpers built on Java.IO and, from API 26, java.nio: checking existence, deleting, writing
 * a byte array, copying with overwrite, renaming, and replacing characters that are not allowed in
 * file names. Of the deleting and renaming calls, only DeleteIfExists reports whether it
 * succeeded.
 */
using Java.IO;
using Java.Nio.FileNio;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Babel.Android.Utils
{
    public static class FileUtils
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void Delete(this string path)
        {
            new Java.IO.File(path).Delete();
        }

        public static bool DeleteIfExists(this string path)
        {
            var file = new Java.IO.File(path);

            // Short-circuiting skips Delete for a missing file; the result is false either when
            // the file is missing or when the delete fails.
            return file.Exists() && file.Delete();
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            using (var s = new FileOutputStream(path))
            {
                try
                {
                    s.Write(bytes, 0, bytes.Length);
                }
                finally
                {
                    // The stream is closed in finally, with any close error swallowed, before the
                    // using block disposes it.
                    CloseableUtils.Close(s);
                }
            }
        }

        public static void Copy(this string sourceFileName, string targetFileName)
        {
            // Files and Paths exist only from API 26 (O); older devices copy through streams.
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                // ReplaceExisting overwrites an existing target; without it Files.Copy would
                // throw.
                Files.Copy(Paths.Get(sourceFileName), Paths.Get(targetFileName), Java.Nio.FileNio.StandardCopyOption.ReplaceExisting);
            }
            else
            {
                using (var inStream = new FileInputStream(sourceFileName))
                {
                    using (var outStream = new FileOutputStream(targetFileName))
                    {
                        try
                        {
                            // The buffer is 1 KB. The loop stops once Read returns −1 at end of
                            // stream.
                            byte[] buf = new byte[1024];
                            int len;
                            while ((len = inStream.Read(buf, 0, buf.Length)) > 0)
                            {
                                outStream.Write(buf, 0, len);
                            }
                        }
                        finally
                        {
                            CloseableUtils.Close(inStream);
                            CloseableUtils.Close(outStream);
                        }
                    }
                }
            }
        }

        public static void Rename(string sourceFileName, string targetFileName)
        {
            var source = new Java.IO.File(sourceFileName);
            var target = new Java.IO.File(targetFileName);

            source.RenameTo(target);
        }

        public static Java.IO.File CopyTo(this Java.IO.File source, string targetFileName)
        {
            // The returned File points at the target path, which makes calls chainable.
            Copy(source.AbsolutePath, targetFileName);

            return new Java.IO.File(targetFileName);
        }

        public static string SanitizeFilePath(string path)
        {
            // Colon, asterisk, question mark, double quote, angle brackets, pipe and backslash
            // each become an underscore. Forward slashes are kept, so directory separators
            // survive; for example "a:b/c?.mp3" becomes "a_b/c_.mp3".
            var regex = new Regex(@"[:*?""<>|\\]");
            return regex.Replace(path, "_");
        }
    }
}
