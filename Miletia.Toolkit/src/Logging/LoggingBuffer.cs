/*
 * Holds log records back while NTP is enabled but not yet synchronized, and otherwise sends them
 * straight to log4net. Process copies each incoming record into a log4net LoggingEventData and
 * decides under a lock whether to queue it. Write later replays the queue, moving every timestamp
 * by a caller-supplied delta, and empties it. In a non-default AppDomain, a buffer stored in the
 * domain's data under the type's full name is used instead of the static one.
 */
using System.Collections.Generic;
using System.Reflection;
using Miletia.Toolkit.Time;
using log4net.Core;

namespace Miletia.Toolkit.Logging
{
    using System;

    public class LoggingBuffer
    {
        private static readonly LoggingBuffer _instance = new LoggingBuffer();

        /// <summary>
        /// In the default AppDomain this is always the static instance. Elsewhere, a missing value
        /// or one that is not a LoggingBuffer also falls back to it.
        /// </summary>
        public static LoggingBuffer Instance
        {
            get
            {
                LoggingBuffer buffer = null;
                var appDomain = AppDomain.CurrentDomain;
                if (!appDomain.IsDefaultAppDomain())
                {
                    var buf = appDomain.GetData(typeof(LoggingBuffer).FullName);
                    if (buf != null)
                    {
                        buffer = buf as LoggingBuffer;
                    }   
                }

                return buffer ?? _instance;
            }
        }

        /// <summary>
        /// Guards _items in both Write and Process.
        /// </summary>
        private readonly object _locker = new object();

        private readonly IList<LoggingBufferItem> _items = new List<LoggingBufferItem>();

        public LoggingBuffer()
        {
        }

        internal void Write(TimeSpan delta)
        {
            lock (this._locker)
            {
                // Iterating over a copy lets the loop remove each item from _items after logging
                // it without invalidating the enumerator.
                var items = new List<LoggingBufferItem>(this._items);

                foreach (var item in items)
                {
                    // A new record is built because the stored one cannot simply be edited; this
                    // lets the timestamp be shifted, for example 09:59:58 with a delta of +2 s
                    // becomes 10:00:00.
                    var eventdata = new log4net.Core.LoggingEventData()
                    {
                        Message = item.Data.Message,
                        UserName = item.Data.UserName,
                        Level = item.Data.Level,
                        Properties = item.Data.Properties,
                        TimeStampUtc = item.Data.TimeStampUtc.Add(delta),
                        Domain = item.Data.Domain,
                        ExceptionString = item.Data.ExceptionString,
                        LocationInfo = item.Data.LocationInfo,
                        LoggerName = item.Data.LoggerName,
                        ThreadName = item.Data.ThreadName
                    };

                    var loggingEvent = new LoggingEvent(eventdata);
                    // An item is removed only after its Log call returns. If that call throws, the
                    // item and those after it stay queued for a later Write.
                    item.Logger.Log(loggingEvent);

                    this._items.Remove(item);
                }
            }
        }

        /// <summary>
        /// The log4net logger is resolved before the lock is taken, and an unbuffered record is
        /// logged outside the lock.
        /// </summary>
        internal void Process(Assembly assembly, string name, LoggingEventData eventData)
        {
            bool itemAdded = false;
            var logger = LoggerManager.GetLogger(assembly, name);

            // Properties stay null because the toolkit's LoggingEventData has no properties to
            // carry over.
            var data = new log4net.Core.LoggingEventData
            {
                Message = eventData.Message,
                UserName = eventData.UserName,
                Level = eventData.Level,
                Properties = null,
                TimeStampUtc = eventData.TimeStampUtc,
                Domain = eventData.Domain,
                ExceptionString = eventData.ExceptionString,
                LocationInfo = eventData.LocationInfo,
                LoggerName = eventData.LoggerName,
                ThreadName = eventData.ThreadName
            };

            var item = new LoggingBufferItem()
            {
                Logger = logger,
                Data = data
            };

            lock (this._locker)
            {
                // Buffering applies only while NTP is enabled and no sync has succeeded; once
                // Disabled is set or Synchronized turns true, records are logged at once. Nothing
                // here flushes the queue on synchronization, so queued records wait for Write.
                if (!NtpClient.Disabled && !NtpClient.Synchronized)
                {
                    this._items.Add(item);
                    itemAdded = true;
                }
            }

            if (!itemAdded)
            {
                var loggingEvent = new LoggingEvent(data);
                logger.Log(loggingEvent);
            }
        }
    }

    [Serializable]
    internal class LoggingBufferItem
    {
        public log4net.Core.ILogger Logger { get; set; }

        public log4net.Core.LoggingEventData Data { get; set; }
    }

    [Serializable]
    public class LoggingEventData
    {
        public string Message { get; set; }
        public string UserName { get; set; }
        public Level Level { get; set; }
        public DateTime TimeStampUtc { get; set; }
        public string Domain { get; set; }
        public string ExceptionString { get; set; }
        public LocationInfo LocationInfo { get; set; }
        public string LoggerName { get; set; }
        public string ThreadName { get; set; }
    }
}
