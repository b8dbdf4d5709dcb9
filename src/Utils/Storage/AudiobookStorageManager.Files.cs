using System.Collections.Generic;
using System.Linq;

namespace Babel.Android.Utils.Storage
{
    public partial class AudiobookStorageManager
    {
        /// <summary>
        /// The book's files that are on the device, in the view's order.
        /// </summary>
        public List<Java.IO.File> GetAudiobookFiles(AudiobookView audiobook) => FileStorageManager.GetAudiobookFiles(audiobook);

        private static partial class FileStorageManager
        {
            public static List<Java.IO.File> GetAudiobookFiles(AudiobookView audiobook) =>
                (audiobook.Files ?? new string[0])
                    .Select(path => new Java.IO.File(path))
                    .Where(f => f.Exists())
                    .ToList();

            /// <summary>
            /// Adds the audio files under the folder, sub-folders included, to the list.
            /// </summary>
            private static void FindAudioFiles(Java.IO.File directory, List<Java.IO.File> result)
            {
                var files = directory.ListFiles();
                if (files == null) return;

                foreach (var file in files)
                {
                    if (file.IsDirectory)
                        FindAudioFiles(file, result);
                    else if (file.AbsolutePath.HasExtension(MetadataManager.AudioExtensions))
                        result.Add(file);
                }
            }
        }
    }
}
