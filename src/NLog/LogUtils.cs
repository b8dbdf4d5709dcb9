/*
 * Renders a log event as text: the formatted message (empty if null), then " [key:value]" for each
 * property, then the exception on a new line.
 */
using System;
using System.Collections.Generic;

namespace NLog
{
    public static class LogUtils
    {
        public static string ToLogMessage(this LogEventInfo log)
        {
            var message = log.FormattedMessage ?? "";
            foreach (KeyValuePair<string, string> property in log.Properties)
            {
                var key = property.Key;
                var value = property.Value;
                message = message + " [" + key + ":" + value + "]";
            }
            if (log.Exception != null)
            {
                message += string.Format("\n{0}", log.Exception);
            }
            return message;
        }
    }
}
