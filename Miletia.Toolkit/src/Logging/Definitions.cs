/*
 * Defines the logging contract: a factory that builds a logger for a type and a name, and a logger
 * with eight severity levels. Each level takes either an optional exception or a composite format
 * string with arguments. Subscribers can watch every record through an event.
 */
namespace Miletia.Toolkit.Logging
{
    using System;

    public delegate T Function<out T>();

    public delegate void LoggingEventHandler(LoggingEventData loggingEventData);

    public interface ILogFactory
    {
        ILogger CreateFor(Type type, string name);
    }

    public interface ILogger
    {
        /// <summary>
        /// In LogEngine this is raised with each record's data after the record has been passed on
        /// for output.
        /// </summary>
        event LoggingEventHandler LoggingEventLogged;

        void Debug(string message, Exception exception = null);

        void Debug(string message, params object[] args);

        void Info(string message, Exception exception = null);

        void Info(string message, params object[] args);

        void Notice(string message, Exception exception = null);

        void Notice(string message, params object[] args);

        void Warn(string message, Exception exception = null);

        void Warn(string message, params object[] args);

        void Error(string message, Exception exception = null);

        void Error(string message, params object[] args);

        void Critical(string message, Exception exception = null);

        void Critical(string message, params object[] args);

        void Alert(string message, Exception exception = null);

        void Alert(string message, params object[] args);

        void Emergency(string message, Exception exception = null);

        void Emergency(string message, params object[] args);
    }
}
