/*
 * Samples memory use on request, echoes it to logcat and appends it as a delimited row to a daily
 * CSV file through a background consumer. The caller's source file name is filled in at compile
 * time and written with each sample. Dispose drains the pending rows before the queue is released.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Util;
using Babel.Android.Utils;
using Java.Lang;
using Microsoft.AppCenter.Crashes;

namespace NLog
{
    public class MemoryLogger : IDisposable
    {
        public string LogDirectory { get; }

        private readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        private readonly Task consumer;
        private readonly Runtime runtime = Runtime.GetRuntime();

        public string Delimiter { get; set; } = ";";

        /// <summary>
        /// Divisor for byte counts; the default turns bytes into mebibytes, so 52428800 bytes
        /// becomes 50.
        /// </summary>
        public double UnitNormalizationValue { get; set; } = 1024.0 * 1024.0;

        public MemoryLogger(string logDirectory)
        {
            DirectoryUtils.CreateDirectory(logDirectory);

            LogDirectory = logDirectory;

            consumer = Task.Factory.StartNew(() =>
            {
                foreach (var item in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        File.AppendAllText(Path.Combine(LogDirectory, string.Format("Memory-{0:yyyy-MM-dd}.csv", DateTime.Now)), item);
                    }
                    catch (System.Exception e)
                    {
                        Crashes.TrackError(e);
                    }
                }
            });
        }

        public void Log(string tag = "", [CallerFilePath] string sourceFilePath = "")
        {
            // Splitting on both separators yields the file name for Windows or Unix paths:
            // C:\src\App.cs gives App.cs, and then App below. An explicit null path gives an empty
            // name.
            var filename = sourceFilePath?.Split('\\', '/')?.LastOrDefault();

            filename = string.IsNullOrEmpty(filename) ? "" : Path.GetFileNameWithoutExtension(filename);

            var managed = GC.GetTotalMemory(false) / UnitNormalizationValue;
            // Java heap in use, taken as the runtime's total memory minus its free memory; it
            // appears under the label Native.
            var native = (runtime.TotalMemory() - runtime.FreeMemory()) / UnitNormalizationValue;
            // Only the logcat text is rounded to two decimals; the CSV row below keeps full
            // precision.
            var log = string.Format("Managed={0} Native={1}", System.Math.Round(managed, 2), System.Math.Round(native, 2));

            global::Android.Util.Log.WriteLine(LogPriority.Debug, "[MemoryLogger] " + filename + " " + tag + " ", log);

            // Each row ends with a trailing delimiter, so splitting it gives six fields, the last
            // one empty.
            queue.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}{1}{2}{3}{4}{5}{6}{7}{8}{9}\n", DateTime.Now, Delimiter, filename, Delimiter, tag, Delimiter, managed, Delimiter, native, Delimiter));
        }

        public void Dispose()
        {
            queue?.CompleteAdding();
            // The queued lines are written before the queue goes.
            consumer?.Wait();
            queue?.Dispose();
        }
    }
}
