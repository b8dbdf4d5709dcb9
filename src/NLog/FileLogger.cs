/*
 * Writes log lines to one file per day through a single background consumer, so Log only queues a
 * formatted string and never touches the disk. Dispose drains the queue before releasing it. The
 * static Cleanup deletes files that have gone unwritten for a given number of days.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Babel.Android.Utils;
using Microsoft.AppCenter.Crashes;

namespace NLog
{
    public class FileLogger : IDisposable
    {
        public string LogDirectory { get; }

        private readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        private readonly Task consumer;

        public FileLogger(string logDirectory)
        {
            DirectoryUtils.CreateDirectory(logDirectory);

            LogDirectory = logDirectory;

            // GetConsumingEnumerable blocks for new lines and ends only after CompleteAdding once
            // the queue is empty. The file name uses the time of writing, not the event time, so a
            // line stamped 23:59:59.999 can land in the next day's file.
            consumer = Task.Factory.StartNew(() =>
            {
                foreach (var item in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        File.AppendAllText(Path.Combine(LogDirectory, string.Format("{0:yyyy-MM-dd}.log", DateTime.Now)), item);
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                    }
                }
            });
        }

        public void Log(LogEventInfo l)
        {
            queue.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}][{2}]: {3}\n", l.TimeStamp, l.Level, l.LoggerName, LogUtils.ToLogMessage(l)));
        }

        public void Dispose()
        {
            queue?.CompleteAdding();
            // The queued lines are written before the queue goes.
            consumer?.Wait();
            queue?.Dispose();
        }

        public static void Cleanup(string logDirectory, int maxDays)
        {
            if (!DirectoryUtils.Exists(logDirectory))
                return;

            // With maxDays 7, any file whose last write is more than seven days before now is
            // deleted; the date in the file name plays no part.
            var expiredDateTime = DateTime.UtcNow.AddDays(-maxDays);
            var files = DirectoryUtils.GetFiles(logDirectory);

            foreach (var file in files)
            {
                if (File.GetLastWriteTimeUtc(file) < expiredDateTime)
                {
                    FileUtils.Delete(file);
                }
            }
        }
    }
}
