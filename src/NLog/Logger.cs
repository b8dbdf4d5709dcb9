/*
 * Logs at five levels to the shared file logger and, for errors, to App Center crash reporting.
 * Every public method funnels into one of the Log overloads, which first sends exception-carrying
 * errors to Crashes, then builds a LogEventInfo and hands it to LogManager.FileLogger. Failures
 * inside logging are caught and reported to Crashes instead of reaching the caller.
 */
using System;
using JetBrains.Annotations;
using Microsoft.AppCenter.Crashes;

namespace NLog
{
    public class Logger
    {
        public string Name { get; }

        public Logger(string name)
        {
            Name = name;
        }

        public void Debug(string message)
        {
            Log(LogLevel.Debug, null, message);
        }

        [StringFormatMethod("message")]
        public void Debug(string message, params object[] args)
        {
            Log(LogLevel.Debug, null, message, args);
        }

        public void Info(string message)
        {
            Log(LogLevel.Info, null, message);
        }

        [StringFormatMethod("message")]
        public void Info(string message, params object[] args)
        {
            Log(LogLevel.Info, null, message, args);
        }

        public void Warn(string message)
        {
            Log(LogLevel.Warn, null, message);
        }

        [StringFormatMethod("message")]
        public void Warn(string message, params object[] args)
        {
            Log(LogLevel.Warn, null, message, args);
        }

        /// <summary>
        /// Logs the exception alone with a null message; at Error level it also goes to Crashes.
        /// </summary>
        public void Error<T>(T value) where T : Exception
        {
            Log(LogLevel.Error, value);
        }

        public void Error(Exception exception, string message)
        {
            Log(LogLevel.Error, exception, message);
        }

        [StringFormatMethod("message")]
        public void Error(Exception exception, string message, params object[] args)
        {
            Log(LogLevel.Error, exception, message, args);
        }

        public void Fatal<T>(T value) where T : Exception
        {
            Log(LogLevel.Fatal, value);
        }

        /// <summary>
        /// Takes a prebuilt event and also forwards its Properties to App Center with the
        /// exception, which the other overloads do not do.
        /// </summary>
        public void Log(LogEventInfo log)
        {
            try
            {
                WriteToAppCenter(log.Level, log.Exception, log.Properties);

                if (IsLoggable(log.Level))
                {
                    WriteToTargets(log);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Path for messages without format arguments. The event is built only when IsLoggable
        /// passes, so nothing is allocated while file logging is off.
        /// </summary>
        private void Log(LogLevel level, Exception exception, string message = null)
        {
            try
            {
                WriteToAppCenter(level, exception);

                if (IsLoggable(level))
                {
                    var logEventInfo = new LogEventInfo(level, Name, message) {Exception = exception};

                    WriteToTargets(logEventInfo);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Same steps as the overload above, with the arguments handed to the event along with the
        /// message.
        /// </summary>
        private void Log(LogLevel level, Exception exception, string message, params object[] args)
        {
            try
            {
                WriteToAppCenter(level, exception);

                if (IsLoggable(level))
                {
                    var logEventInfo = new LogEventInfo(level, Name, message, args) {Exception = exception};

                    WriteToTargets(logEventInfo);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        private static void WriteToAppCenter(LogLevel level, Exception exception, System.Collections.Generic.IDictionary<string, string> properties = null)
        {
            // Only Error and higher levels are sent, and only when an exception is present, so a
            // message-only error never reaches App Center.
            if (level >= LogLevel.Error)
            {
                if (exception != null)
                {
                    Crashes.TrackError(exception, properties);
                }
            }
        }

        /// <summary>
        /// The level is not consulted: an event is written whenever a file logger exists, so
        /// turning file logging on records Debug and everything above it.
        /// </summary>
        private static bool IsLoggable(LogLevel level)
        {
            return LogManager.FileLogger != null;
        }

        private static void WriteToTargets(LogEventInfo logEventInfo)
        {
            if (LogManager.FileLogger != null)
            {
                LogManager.FileLogger.Log(logEventInfo);
            }
        }
    }
}
