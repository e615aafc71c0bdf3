using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Core;

namespace Miletia.Common.Logging
{
    /// <summary>
    /// Entry point for loggers over log4net. Every entry written by any logger is also raised
    /// through EventLogged, whatever the configured level.
    /// </summary>
    public static class Logger
    {
        public const string DefaultLoggerName = "MiletiaLogger";

        public delegate void LoggingHandler(string loggerName, Level level, string message, Exception exception, Type type);

        public static event LoggingHandler EventLogged;

        /// <summary>
        /// Configures log4net from the log4net.config beside the program's assembly, wherever the
        /// program was started from (a service starts in another directory).
        /// </summary>
        public static void ConfigureBeside(Assembly program)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(program), new FileInfo(Path.Combine(Path.GetDirectoryName(program.Location), "log4net.config")));
        }

        /// <summary>
        /// Logger named after the calling method's class.
        /// </summary>
        public static ILogger GetLogger()
        {
            return new LogEngine(new StackFrame(1).GetMethod().DeclaringType, DefaultLoggerName);
        }

        /// <summary>
        /// A Type is taken as it is, any other object gives its own type; name defaults to
        /// DefaultLoggerName.
        /// </summary>
        public static ILogger GetLogger(object source, string name = null)
        {
            var type = source as Type ?? source?.GetType() ?? new StackFrame(1).GetMethod().DeclaringType;
            return new LogEngine(type, name ?? DefaultLoggerName);
        }

        public static ILogger GetLogger(string name)
        {
            return new LogEngine(new StackFrame(1).GetMethod().DeclaringType, name ?? DefaultLoggerName);
        }

        /// <summary>
        /// Logger for the class that called the method calling this one.
        /// </summary>
        public static ILogger GetCallingLogger()
        {
            return new LogEngine(new StackFrame(2).GetMethod().DeclaringType, DefaultLoggerName);
        }

        internal static void OnEventLogged(string loggerName, Level level, string message, Exception exception, Type type)
        {
            EventLogged?.Invoke(loggerName, level, message, exception, type);
        }

        public static void LogDebug(this object source, string message, params object[] args)
        {
            GetLogger(source).Debug(message, args);
        }

        public static void LogInfo(this object source, string message, params object[] args)
        {
            GetLogger(source).Info(message, args);
        }

        public static void LogWarn(this object source, string message, params object[] args)
        {
            GetLogger(source).Warn(message, args);
        }

        public static void LogError(this object source, object message)
        {
            var exception = message as Exception;
            if (exception != null)
            {
                GetLogger(source).Error(exception);
            }
            else
            {
                GetLogger(source).Error(string.Format("{0}", message));
            }
        }

        /// <summary>
        /// Logs a message of the named method of the logger's class.
        /// </summary>
        public static void LogDebug(this ILogger logger, string method, string message)
        {
            logger.Debug("[{0}] {1}", method, message);
        }

        public static void LogInfo(this ILogger logger, string method, string message)
        {
            logger.Info("[{0}] {1}", method, message);
        }

        public static void LogError(this ILogger logger, string method, string message, Exception exception = null)
        {
            logger.Error(string.Format("[{0}] {1}", method, message), exception);
        }
    }
}
