/*
 * Creates named loggers and owns one shared file logger that writes to a "logs" folder under the
 * app's external files directory. GetCurrentClassLogger names each logger after the caller's
 * source file. EnableFileLogging creates or disposes the shared FileLogger, which stays null while
 * file logging is disabled.
 */
using System.IO;
using System.Linq;

namespace NLog
{
    public static class LogManager
    {
        private const string UNKNOWN = "Unknown";

        public static string LogDirectory => Path.Combine(Android.App.Application.Context.GetExternalFilesDir(null).Path, "logs");
        public static FileLogger FileLogger { get; private set; }

        public static Logger GetCurrentClassLogger([System.Runtime.CompilerServices.CallerFilePath]string sourceFilePath = "")
        {
            try
            {
                // Splitting on both separators handles paths from either platform; e.g.
                // "C:\src\Foo.cs" yields "Foo.cs", which becomes "Foo".
                var fileName = sourceFilePath?.Split(new char[] { '\\', '/' }).LastOrDefault();
                return new Logger(
                    string.IsNullOrEmpty(fileName)
                        ? UNKNOWN
                        : System.IO.Path.GetFileNameWithoutExtension(fileName));
            }
            catch
            {
                return new Logger(UNKNOWN);
            }
        }

        public static void EnableFileLogging(bool enable)
        {
            if (enable && FileLogger == null)
            {
                FileLogger = new FileLogger(LogDirectory);
            }
            else if (!enable && FileLogger != null)
            {
                // The property is cleared before disposing, so readers see null rather than a
                // disposed logger.
                var logger = FileLogger;
                FileLogger = null;
                logger?.Dispose();
            }
        }

        public static void Cleanup()
        {
            NLog.FileLogger.Cleanup(LogDirectory, 3);
        }
    }
}
