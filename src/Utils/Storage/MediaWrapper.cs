/*
 * Bundles a file's absolute path, file URI and byte length, built from a path or a Java file, and
 * copies the path and size onto an audiobook file record.
 */
using Android.Net;
using Babel.Android.Models;
using Java.IO;

namespace Babel.Android.Utils.Storage
{
    public class MediaWrapper
    {
        public string Path { get; }
        public Uri Uri { get; }
        public long Size { get; }

        public MediaWrapper(string path, Uri uri, long size)
        {
            Path = path;
            Uri = uri;
            Size = size;
        }

        public void To(AudiobookFile file)
        {
            file.Uri = Path;
            file.Filesize = Size;
        }

        public static MediaWrapper From(string path)
        {
            return From(new Java.IO.File(path));
        }

        public static MediaWrapper From(Java.IO.File file)
        {
            // Size comes from File.Length(), which is 0 when the file does not exist.
            return new MediaWrapper(file.AbsolutePath, Uri.FromFile(file), file.Length());
        }
    }
}
