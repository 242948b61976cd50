/*
 * Wraps log4net loggers behind a two-method ILog, so callers log info and error messages without
 * touching log4net types. Each GetLogger call builds a new wrapper around log4net's logger for the
 * type.
 */
using System;

namespace Jalterex.Logging
{
    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    /// <summary>
    /// Hands every logger on to log4net under the given type's name.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger<T>()
        {
            // The generic form only passes typeof(T) on, so both forms give the same logger name.
            return GetLogger(typeof(T));
        }

        public static ILog GetLogger(Type type)
        {
            return new Log4NetLog(log4net.LogManager.GetLogger(type));
        }

        private sealed class Log4NetLog : ILog
        {
            private readonly log4net.ILog _log;

            public Log4NetLog(log4net.ILog log)
            {
                _log = log;
            }

            public void Info(string message)
            {
                _log.Info(message);
            }

            public void Error(string message)
            {
                _log.Error(message);
            }
        }
    }
}
