/*
 * Leveled logging: callers can check IsDebug through IsFatal before logging at the Tests, Debug,
 * Info, Warn, Error or Fatal level. Each level has four overloads: a plain message, an exception
 * alone, a format string with params arguments, and a message with an exception. Handlers of type
 * Logger.LoggingHandler can be attached through AddEvent.
 */
using System;

namespace Miletia.Common.Logging
{
    public interface ILogger
    {
        bool IsDebug { get; }
        bool IsInfo { get; }
        bool IsWarn { get; }
        bool IsError { get; }
        bool IsFatal { get; }

        string Name { get; }

        void AddEvent(Logger.LoggingHandler loggingHandler);

        void Tests(string message);
        void Tests(Exception ex);
        /// <summary>
        /// A call with a string and an Exception binds to the (string, Exception) overload and not
        /// to this params one, because C# prefers the exact parameter type over a params expansion.
        /// </summary>
        void Tests(string message, params object[] args);
        void Tests(string message, Exception ex);

        void Debug(string message);

        void Debug(Exception ex);

        void Debug(string message, params object[] args);

        void Debug(string message, Exception ex);

        void Info(string message);

        void Info(Exception ex);

        void Info(string message, params object[] args);

        void Info(string message, Exception ex);

        void Warn(string message);

        void Warn(Exception ex);

        void Warn(string message, params object[] args);

        void Warn(string message, Exception ex);

        void Error(string message);

        void Error(Exception ex);

        void Error(string message, params object[] args);

        void Error(string message, Exception ex);

        void Fatal(string message);

        void Fatal(Exception ex);

        void Fatal(string message, params object[] args);

        void Fatal(string message, Exception ex);
    }
}
