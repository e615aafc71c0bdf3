/*
 * Static entry point that hands out LogEngine instances from one shared LogFactory and forwards
 * their records to LoggingBuffer. It also exposes a call that flushes buffered records with a time
 * correction.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net.Core;
using Miletia.Toolkit.Time;

namespace Miletia.Toolkit.Logging
{
    public static class Logger
    {
        public const string DefaultLoggerName = "MiletiaLogger";

        /// <summary>
        /// Affects only loggers created after this call, since callbacks are subscribed when an
        /// engine is built.
        /// </summary>
        public static void AddCallback(LoggingEventHandler callback)
        {
            LogFactory.AddCallback(callback);
        }

        private static readonly LogFactory LogFactory = new LogFactory();

        public static ILogger GetLogger(Type type, string name = DefaultLoggerName)
        {
            return LogFactory.CreateFor(type, name);
        }

        public static ILogger GetLogger<T>(string name = DefaultLoggerName)
        {
            return Logger.GetLogger(typeof(T), name);
        }

        public static ILogger GetLogger(object obj, string name = DefaultLoggerName)
        {
            return Logger.GetLogger(obj.GetType(), name);
        }

        public static ILogger GetLogger(string name = DefaultLoggerName)
        {
            // Frame 1 is the method that called GetLogger, so that method's declaring type becomes
            // the logger's type.
            var type = new StackTrace().GetFrame(1).GetMethod().DeclaringType;
            return Logger.GetLogger(type, name);
        }

        /// <summary>
        /// Flushes records that were held while NTP was not yet synchronized, shifting each
        /// timestamp by delta.
        /// </summary>
        public static void WriteBuffer(TimeSpan delta)
        {
            LoggingBuffer.Instance.Write(delta);
        }

        internal static void Process(Assembly assembly, string name, LoggingEventData data)
        {
            LoggingBuffer.Instance.Process(assembly, name, data);
        }
    }
}
