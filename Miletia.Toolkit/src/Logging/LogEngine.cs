/*
 * Turns each level-specific call into a log4net event record, passes it to the shared buffer
 * through Logger.Process, then raises LoggingEventLogged with the same record. Every public method
 * ends up in the private Log method; the format overloads first expand their arguments with
 * string.Format. The type, assembly and name fixed at construction fill in the location
 * information and select the log4net repository and logger. Timestamps come from the NTP-corrected
 * Clock.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net.Core;
using Miletia.Toolkit.Time;

namespace Miletia.Toolkit.Logging
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets code in another AppDomain use the engine through a
    /// proxy rather than a copy.
    /// </summary>
    public class LogEngine : MarshalByRefObject, ILogger
    {
        private readonly Type _type;
        private readonly string _name;
        /// <summary>
        /// The assembly in whose log4net repository the logger name is later looked up.
        /// </summary>
        private readonly Assembly _assembly;

        public event LoggingEventHandler LoggingEventLogged;

        public LogEngine(Type type, Assembly assembly, string name)
        {
            this._type = type;
            this._name = name;
            this._assembly = assembly;
        }

        /// <summary>
        /// The timestamp comes from Clock.UtcNow rather than DateTime.UtcNow, so it includes the
        /// NTP offset once a sync has succeeded. Subscribers are notified only after Logger.Process
        /// returns, so a handler runs after the record was logged or buffered; if Process throws,
        /// the event is skipped.
        /// </summary>
        private void Log(Level level, string message, Exception exception = null)
        {
            var currentThread = Thread.CurrentThread;
            var data = new LoggingEventData()
            {
                Message = message,
                UserName = "root",
                Level = level,
                TimeStampUtc = Clock.UtcNow,
                Domain = AppDomain.CurrentDomain.FriendlyName,
                ExceptionString = exception != null ? exception.ToString() : null,
                LocationInfo = new LocationInfo(this._type),
                LoggerName = this._name,
                ThreadName = string.IsNullOrEmpty(currentThread.Name) ?
                    String.Format("{0}", currentThread.ManagedThreadId)
                    : currentThread.Name
            };

            Logger.Process(this._assembly, this._name, data);

            // This is null when nobody has subscribed; LogFactory.CreateFor attaches its
            // registered callbacks here.
            if (LoggingEventLogged != null)
            {
                LoggingEventLogged(data);
            }
        }

        public void Debug(string message, Exception exception = null)
        {
            this.Log(Level.Debug, message, exception);
        }

        /// <summary>
        /// The message is a composite format string, so string.Format throws FormatException if a
        /// placeholder index exceeds the arguments, for example "{1}" with one argument. An
        /// exception cannot be attached through this overload, so ExceptionString stays null.
        /// </summary>
        public void Debug(string message, params object[] args)
        {
            this.Log(Level.Debug, string.Format(message, args), null);
        }

        public void Info(string message, Exception exception = null)
        {
            this.Log(Level.Info, message, exception);
        }

        public void Info(string message, params object[] args)
        {
            this.Log(Level.Info, string.Format(message, args), null);
        }

        public void Notice(string message, Exception exception = null)
        {
            this.Log(Level.Notice, message, exception);
        }

        public void Notice(string message, params object[] args)
        {
            this.Log(Level.Notice, string.Format(message, args), null);
        }

        public void Warn(string message, Exception exception = null)
        {
            this.Log(Level.Warn, message, exception);
        }

        public void Warn(string message, params object[] args)
        {
            this.Log(Level.Warn, string.Format(message, args), null);
        }

        public void Error(string message, Exception exception = null)
        {
            this.Log(Level.Error, message, exception);
        }

        public void Error(string message, params object[] args)
        {
            this.Log(Level.Error, string.Format(message, args));
        }

        public void Critical(string message, Exception exception = null)
        {
            this.Log(Level.Critical, message, exception);
        }

        public void Critical(string message, params object[] args)
        {
            this.Log(Level.Critical, string.Format(message, args));
        }

        public void Alert(string message, Exception exception = null)
        {
            this.Log(Level.Alert, message, exception);
        }

        public void Alert(string message, params object[] args)
        {
            this.Log(Level.Alert, string.Format(message, args));
        }

        public void Emergency(string message, Exception exception = null)
        {
            this.Log(Level.Emergency, message, exception);
        }

        public void Emergency(string message, params object[] args)
        {
            this.Log(Level.Emergency, string.Format(message, args));
        }
    }
}
