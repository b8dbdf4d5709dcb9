/*
 * Holds one log event with its level, logger name, raw and formatted message, optional exception
 * and extra string properties, stamped with local time when constructed. The params constructor
 * formats the message once, up front.
 */
using System;
using System.Collections.Generic;

namespace NLog
{
    public class LogEventInfo
    {
        public readonly IDictionary<string, string> Properties = new Dictionary<string, string>();

        public DateTime TimeStamp { get; set; }
        
        public LogLevel Level { get; set; }
        
        public string LoggerName { get; set; }
        
        public string Message { get; set; }
        
        public string FormattedMessage { get; set; }
        
        public Exception Exception { get; set; }
        

        public LogEventInfo(LogLevel level, string loggerName, string message)
        {
            TimeStamp = DateTime.Now;
            Level = level;
            LoggerName = loggerName;
            Message = message;
            FormattedMessage = message;
        }
        public LogEventInfo(LogLevel level, string loggerName, string message, params object[] args)
        {
            TimeStamp = DateTime.Now;
            Level = level;
            LoggerName = loggerName;
            Message = message;
            FormattedMessage = FormatMessage(message, args);
        }

        /// <summary>
        /// Returns the raw message when it is null or empty, when args is null, or when
        /// string.Format throws; e.g. "{0} {1}" with one argument raises FormatException, so the
        /// unformatted text is kept.
        /// </summary>
        static string FormatMessage(string message, params object[] args)
        {
            try
            {
                return string.IsNullOrEmpty(message) || args == null ? message : string.Format(message, args);
            }
            catch
            {
                return message;
            }
        }
    }
}
