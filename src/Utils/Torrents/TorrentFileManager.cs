/*
 * Turns a flat list of torrent file paths into a folder view that can be browsed. The constructor
 * splits each path into segments. For each parent folder it records the child folder names in
 * directoryTree and the file names in fileTree, keyed by the folder's relative path, with the
 * empty string as the root. A stack of these keys tracks the current folder. Navigate and Back
 * push and pop that stack, and each then calls Refresh to recompute Directories, Files and
 * FilePaths for the key on top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Babel.Android.Utils.Torrents
{
    public class TorrentFileManager
    {
        /// <summary>
        /// Root is level 0, because the constructor pushes the root key before any navigation.
        /// </summary>
        public int CurrentLevel { get { return stack.Count - 1; } }

        /// <summary>
        /// True when the root holds exactly one folder and no files, for example when every path
        /// starts with the same folder name.
        /// </summary>
        public bool IsFirstFolderRoot { get; }

        public List<string>? Directories { get; private set; }
        public List<string>? Files { get; private set; }

        /// <summary>
        /// Holds the original input strings, leading separator included, for the files directly
        /// inside the current folder.
        /// </summary>
        public List<string>? FilePaths { get; private set; }

        readonly Dictionary<string, List<string>> directoryTree = new Dictionary<string, List<string>>();
        readonly Dictionary<string, List<string>> fileTree = new Dictionary<string, List<string>>();
        readonly List<string> filesAll = new List<string>();

        readonly Stack<string> stack = new Stack<string>();

        public TorrentFileManager(string[] paths)
        {
            var separator = Path.DirectorySeparatorChar;
            stack.Push(string.Empty);

            foreach (var path in paths)
            {
                filesAll.Add(path);

                // With '/' as separator, "/A/b/c.mp3" trims to "A/b/c.mp3" and splits into A, b
                // and c.mp3. The last segment goes into fileTree under "A/b", and the earlier ones
                // add "" → A and "A" → b to directoryTree.
                var segments = path.Trim(separator).Split(separator, StringSplitOptions.None);
                var cPath = string.Empty;

                for (int i = 0; i < segments.Length; i++)
                {
                    var segment = segments[i];

                    if (i == segments.Length - 1)
                    {
                        if (!fileTree.ContainsKey(cPath))
                        {
                            fileTree.Add(cPath, new List<string>());
                        }
                        fileTree[cPath].Add(segments[i]);
                        break;
                    }

                    if (!directoryTree.ContainsKey(cPath))
                    {
                        directoryTree.Add(cPath, new List<string>());
                    }

                    // Skips folder names already listed, because many files share a folder. File
                    // names are added without this check.
                    if (!directoryTree[cPath].Contains(segments[i]))
                    {
                        directoryTree[cPath].Add(segments[i]);
                    }
                    cPath = Path.Combine(cPath, segment);
                }
            }

            foreach (var value in fileTree.Values)
            {
                value.Sort();
            }

            foreach (var value in directoryTree.Values)
            {
                value.Sort();
            }

            Refresh();

            IsFirstFolderRoot = Directories.Count == 1 && Files.Count == 0;
        }

        public void Navigate(string directoryName)
        {
            var cPath = stack.Peek();
            // If the current folder has no directoryTree entry at all, this lookup itself throws
            // KeyNotFoundException.
            if (directoryTree[cPath].Contains(directoryName))
            {
                stack.Push(Path.Combine(cPath, directoryName));
            }
            else
            {
                throw new DirectoryNotFoundException();
            }
            Refresh();
        }

        public void Back()
        {
            // At root this empties the stack, and the Peek in Refresh then throws
            // InvalidOperationException.
            stack.Pop();
            Refresh();
        }

        void Refresh()
        {
            var cPath = stack.Peek();

            // These are the tree's own list instances when a key exists.
            Directories = directoryTree.ContainsKey(cPath) ? directoryTree[cPath] : new List<string>();
            Files = fileTree.ContainsKey(cPath) ? fileTree[cPath] : new List<string>();

            var paths = Files.Select(p => Path.Combine(cPath, p)).ToList();
            // Compares each input path, with its leading separator stripped, against the rebuilt
            // relative paths, so the original spelling is what gets returned.
            FilePaths = filesAll.Where(p => paths.Contains(p.TrimStart(Path.DirectorySeparatorChar))).ToList();
        }

        public string GetFilePath(string fileName)
        {
            var filePath = Path.Combine(stack.Peek(), fileName);
            // First throws InvalidOperationException if no input path matches.
            return filesAll.First(p => p.TrimStart(Path.DirectorySeparatorChar) == filePath);
        }

        public List<string> GetAllFilePaths(string directoryName)
        {
            // The trailing separator keeps folder "A" from also matching paths in a sibling folder
            // such as "AB".
            var dirPath = Path.Combine(stack.Peek(), directoryName) + Path.DirectorySeparatorChar;
            return filesAll.Where(p => p.TrimStart(Path.DirectorySeparatorChar).StartsWith(dirPath)).ToList();
        }
    }
}
