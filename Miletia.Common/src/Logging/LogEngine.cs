using System;
using log4net;
using log4net.Core;

namespace Miletia.Common.Logging
{
    /// <summary>
    /// ILogger writing to the log4net logger of its name, on behalf of its type. Format
    /// overloads pass args to string.Format only when there are some.
    /// </summary>
    public class LogEngine : ILogger
    {
        private readonly log4net.Core.ILogger _logger;
        private readonly Type _type;
        private event Logger.LoggingHandler Logged;

        public LogEngine(Type type, string name)
        {
            _type = type ?? typeof(LogEngine);
            _logger = LogManager.GetLogger(typeof(LogEngine).Assembly, name).Logger;
        }

        public bool IsDebug => _logger.IsEnabledFor(Level.Debug);
        public bool IsInfo => _logger.IsEnabledFor(Level.Info);
        public bool IsWarn => _logger.IsEnabledFor(Level.Warn);
        public bool IsError => _logger.IsEnabledFor(Level.Error);
        public bool IsFatal => _logger.IsEnabledFor(Level.Fatal);

        public string Name => _logger.Name;

        public void AddEvent(Logger.LoggingHandler loggingHandler)
        {
            Logged += loggingHandler;
        }

        public void Tests(string message) => Log(Level.Trace, message, null);
        public void Tests(Exception ex) => Log(Level.Trace, ex?.Message, ex);
        public void Tests(string message, params object[] args) => Log(Level.Trace, Format(message, args), null);
        public void Tests(string message, Exception ex) => Log(Level.Trace, message, ex);

        public void Debug(string message) => Log(Level.Debug, message, null);
        public void Debug(Exception ex) => Log(Level.Debug, ex?.Message, ex);
        public void Debug(string message, params object[] args) => Log(Level.Debug, Format(message, args), null);
        public void Debug(string message, Exception ex) => Log(Level.Debug, message, ex);

        public void Info(string message) => Log(Level.Info, message, null);
        public void Info(Exception ex) => Log(Level.Info, ex?.Message, ex);
        public void Info(string message, params object[] args) => Log(Level.Info, Format(message, args), null);
        public void Info(string message, Exception ex) => Log(Level.Info, message, ex);

        public void Warn(string message) => Log(Level.Warn, message, null);
        public void Warn(Exception ex) => Log(Level.Warn, ex?.Message, ex);
        public void Warn(string message, params object[] args) => Log(Level.Warn, Format(message, args), null);
        public void Warn(string message, Exception ex) => Log(Level.Warn, message, ex);

        public void Error(string message) => Log(Level.Error, message, null);
        public void Error(Exception ex) => Log(Level.Error, ex?.Message, ex);
        public void Error(string message, params object[] args) => Log(Level.Error, Format(message, args), null);
        public void Error(string message, Exception ex) => Log(Level.Error, message, ex);

        public void Fatal(string message) => Log(Level.Fatal, message, null);
        public void Fatal(Exception ex) => Log(Level.Fatal, ex?.Message, ex);
        public void Fatal(string message, params object[] args) => Log(Level.Fatal, Format(message, args), null);
        public void Fatal(string message, Exception ex) => Log(Level.Fatal, message, ex);

        private static string Format(string message, object[] args)
        {
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        private void Log(Level level, string message, Exception exception)
        {
            if (_logger.IsEnabledFor(level))
            {
                _logger.Log(_type, level, message, exception);
            }

            Logged?.Invoke(Name, level, message, exception, _type);
            Logger.OnEventLogged(Name, level, message, exception, _type);
        }
    }
}
