/*
 * Writes each log event to the Android log at Debug priority, tagged with its level and logger
 * name.
 */
using Android.Util;
using NLog;

namespace NLog
{
    public class ConsoleLogger
    {
        public void Log(LogEventInfo l)
        {
            Android.Util.Log.WriteLine(LogPriority.Debug, string.Format("[{0}][{1}]", l.Level, l.LoggerName), LogUtils.ToLogMessage(l));
        }
    }
}
