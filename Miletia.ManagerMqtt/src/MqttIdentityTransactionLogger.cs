/*
 * An ILogger wrapper for transaction diagnostics that never passes on the message text, format
 * arguments or exception details it receives. Every overload at every level ends in the Exception
 * overload. That overload sends the inner logger one line holding only the fixed stage name and
 * the exception's type name. Level flags, Name and event registration are passed straight through.
 */
using System;
using Miletia.Common.Logging;

namespace Miletia.ManagerMqtt
{
   /// <summary>
   /// Forwards EF transaction lifecycle diagnostics without forwarding values.
   /// </summary>
   internal sealed class MqttIdentityTransactionLogger : ILogger
   {
      private readonly ILogger _audit;
      private readonly string _stage;

      internal MqttIdentityTransactionLogger(ILogger audit, string stage)
      {
         _audit = audit ?? throw new ArgumentNullException(nameof(audit));
         // A null stage is logged as "unknown".
         _stage = stage ?? "unknown";
      }

      public bool IsDebug => _audit.IsDebug;

      public bool IsInfo => _audit.IsInfo;

      public bool IsWarn => _audit.IsWarn;

      public bool IsError => _audit.IsError;

      public bool IsFatal => _audit.IsFatal;

      public string Name => _audit.Name;

      public void AddEvent(Logger.LoggingHandler loggingHandler) => _audit.AddEvent(loggingHandler);
      /// <summary>
      /// Message-only overloads pass a null exception, so Info("x") logs errorType=Unknown.
      /// </summary>
      public void Tests(string message) => Tests(null as Exception);
      public void Tests(Exception ex) => _audit.Tests(Describe(ex));
      public void Tests(string message, params object[] args) => Tests(null as Exception);
      public void Tests(string message, Exception ex) => Tests(ex);
      public void Debug(string message) => Debug(null as Exception);
      public void Debug(Exception ex) => _audit.Debug(Describe(ex));
      public void Debug(string message, params object[] args) => Debug(null as Exception);
      public void Debug(string message, Exception ex) => Debug(ex);
      public void Info(string message) => Info(null as Exception);
      public void Info(Exception ex) => _audit.Info(Describe(ex));
      public void Info(string message, params object[] args) => Info(null as Exception);
      public void Info(string message, Exception ex) => Info(ex);
      public void Warn(string message) => Warn(null as Exception);
      public void Warn(Exception ex) => _audit.Warn(Describe(ex));
      public void Warn(string message, params object[] args) => Warn(null as Exception);
      public void Warn(string message, Exception ex) => Warn(ex);
      public void Error(string message) => Error(null as Exception);
      public void Error(Exception ex) => _audit.Error(Describe(ex));
      public void Error(string message, params object[] args) => Error(null as Exception);
      public void Error(string message, Exception ex) => Error(ex);
      public void Fatal(string message) => Fatal(null as Exception);
      public void Fatal(Exception ex) => _audit.Fatal(Describe(ex));
      public void Fatal(string message, params object[] args) => Fatal(null as Exception);
      public void Fatal(string message, Exception ex) => Fatal(ex);

      /// <summary>
      /// Uses only GetType().Name, so exception messages and stack traces never reach the log; an
      /// InvalidOperationException at stage "commit" yields "MQTT identity transaction;
      /// stage=commit; errorType=InvalidOperationException".
      /// </summary>
      private string Describe(Exception exception) =>
         $"MQTT identity transaction; stage={_stage}; errorType={exception?.GetType().Name ?? "Unknown"}";
   }
}
