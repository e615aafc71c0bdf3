/*
 * Keeps an in-memory list of log events for each log type. One manager exists per type: the
 * manager type takes every logger except NHibernate ones, and the database type takes only
 * NHibernate loggers. Events arrive live through Logger.EventLogged and can also be loaded on a
 * background thread from log4j XML files on disk. A minimum level read from configuration filters
 * both sources, and each time it is re-read, stored events below it are purged. All list access
 * goes through one lock, and callers receive a copy of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Xml;
using Miletia.Common.Logging;
using Miletia.Dao.Repository.WebManager;
using log4net.Core;

namespace Miletia.LogViewerEngine
{
	#region Enum

	/// <summary>
	/// Comparisons use these numeric values, so an event passes when its value is at least the
	/// configured minimum. Parsing is by name and ignores case, and a name that matches no member
	/// leaves Debug (0).
	/// </summary>
	public enum LogLevel
	{
		Debug = 0,
		Info = 1,
		Warn = 2,
		Error = 3,
		Fatal = 4,
	};

	/// <summary>
	/// Chooses which loggers are accepted, the configuration key read and the file names loaded.
	/// </summary>
	public enum LogType
	{
		Manager,
		Database
	}
	#endregion

	#region LogEvent
	public class LogEvent
	{
		public LogLevel Level { get; set; }
		public string Message { get; set; }
		public DateTime TimeStamp { get; set; }

		public string Thread { get; set; }
		public string Exception { get; set; }

		public string Class { get; set; }
		public string Method { get; set; }
		public string File { get; set; }
		public int Line { get; set; }
	}
	#endregion

	#region LogViewerManager
	public class LogViewerManager
	{
		#region Fields
		/// <summary>
		/// Filled lazily by Get, and entries are never removed.
		/// </summary>
		private static IDictionary<LogType, LogViewerManager> instances = null;
		#endregion

		#region Attributes
		private readonly LogType logType;
		private readonly object syncObject = new object();
		/// <summary>
		/// Live events are inserted at the front, so the newest comes first. Access is guarded by
		/// syncObject.
		/// </summary>
		private readonly List<LogEvent> logEventsList;
		private LogLevel minimumAuthorizedLevel;
		#endregion

		#region Constructors
		/// <summary>
		/// The first call for a type builds the manager, which subscribes it to Logger.EventLogged
		/// and reads its level. Later calls return that same instance.
		/// </summary>
		public static LogViewerManager Get(LogType logType)
		{
			LogViewerManager instance = null;

			if (instances == null)
			{
				instances = new Dictionary<LogType, LogViewerManager>();
			}

			if (!instances.ContainsKey(logType))
			{
				instance = new LogViewerManager(logType);
				instances.Add(logType, instance);
			}
			else
			{
				instance = instances[logType];
			}

			return instance;
		}

		private LogViewerManager(LogType logType)
		{
			this.logType = logType;
			this.logEventsList = new List<LogEvent>();
			Logger.EventLogged += new Logger.LoggingHandler(EventLogged);
			UpdateConfiguration();
		}
		#endregion

		/// <summary>
		/// With no configuration value the minimum is Info. An unparsable value leaves Debug, which
		/// admits every level. Raising the level purges older low-level events, and lowering it
		/// cannot bring them back.
		/// </summary>
		private void UpdateConfiguration()
		{
			string configKey = ConfigurationKey();
			string config = DaoManagerConfiguration.GetConfig(configKey);
			if (config != null)
			{
				Enum.TryParse<LogLevel>(config, true, out minimumAuthorizedLevel);
			}
			else
			{
				minimumAuthorizedLevel = LogLevel.Info;
			}

			lock (syncObject)
			{
				List<LogEvent> removableEvents = new List<LogEvent>(this.logEventsList.Where(x => x.Level < minimumAuthorizedLevel));
				foreach (LogEvent logEvent in removableEvents)
				{
					this.logEventsList.Remove(logEvent);
				}
			}
		}

		/// <summary>
		/// For example, "NHibernate.SQL" goes only to the Database manager and "App.Service" only
		/// to the Manager one.
		/// </summary>
		private bool CanLog(string loggerName)
		{
			bool result = false;
			switch (logType)
			{
				case LogType.Database:
					{
						result = loggerName.StartsWith("NHibernate");
						break;
					}
				case LogType.Manager:
					{
						result = !loggerName.StartsWith("NHibernate");
						break;
					}
			}
			return result;
		}

		private string ConfigurationKey()
		{
			string key = string.Empty;
			switch (logType)
			{
				case LogType.Database:
					{
						key = "LOGVIEWER.DATABASE.LEVEL";
						break;
					}
				case LogType.Manager:
					{
						key = "LOGVIEWER.MANAGER.LEVEL";
						break;
					}
			}
			return key;
		}

		/// <summary>
		/// Configuration is re-read on every logged event, so a level change takes effect on the
		/// next event.
		/// </summary>
		private void EventLogged(string loggerName, Level level, string message, Exception exception, Type type)
		{
			LogLevel logLevetable;
			Enum.TryParse<LogLevel>(level.DisplayName, true, out logLevetable);

			UpdateConfiguration();

			if (CanLog(loggerName) && logLevetable >= minimumAuthorizedLevel)
			{
				LogEvent logEvent = new LogEvent();
				logEvent.Level = logLevetable;
				logEvent.Message = message;

				if (exception != null)
				{
					logEvent.Exception = exception.Message;
				}

				// If the stack is shallower than the requested index, GetFrame returns null and
				// the location fields stay unset.
				var stackTrace = new System.Diagnostics.StackTrace();
				var frame = stackTrace.GetFrame(4);

				if (frame != null)
				{
					logEvent.File = frame.GetFileName();
					if (type != null)
					{
						logEvent.Class = type.FullName;
					}
					System.Reflection.MethodBase methodCaller = frame.GetMethod();
					if (methodCaller != null)
					{
						logEvent.Method = methodCaller.Name;
					}

					logEvent.Line = frame.GetFileLineNumber();
				}

				// Retrieve thread
				Thread thread = Thread.CurrentThread;

				logEvent.Thread = thread.Name;
				logEvent.TimeStamp = DateTime.UtcNow;
				lock (syncObject)
				{
					// New events go to the front and the oldest are trimmed from the end, keeping
					// at most 8000.
					logEventsList.Insert(0, logEvent);
					while (logEventsList.Count > 8000)
					{
						LogEvent currentlastLogEvent = logEventsList.Last();
						logEventsList.Remove(currentlastLogEvent);
					}
				}
			}
		}

		private string GetFileName(int number = 0)
		{
			string fileName = string.Empty;
			switch (logType)
			{
				case LogType.Database:
					{
						fileName = "NHibernate";
						break;
					}
				case LogType.Manager:
					{
						fileName = "Manager";
						break;
					}
			}

			// Number 0 gives "Log.Manager.xml", while 3 gives "Log.Manager.xml.3".
			fileName = number != 0 ? string.Format("Log.{0}.xml.{1}", fileName, number) : string.Format("Log.{0}.xml", fileName);

			return fileName;
		}

		private IList<string> LoadFiles()
		{
			List<string> lines = new List<string>();

			// Files are read from the .5 suffix down to the unnumbered file, and their entries are
			// concatenated in that order.
			for (int i = 5; i >= 0; i--)
			{
				string fileName = GetFileName(i);
				// For uudeployment put .. at first
				fileName = string.Format(@"../{0}", fileName);

				if (File.Exists(fileName))
				{
					IList<string> eventXMLs = new List<string>();

					Logger.GetLogger(this).Debug("Load logs from file : {0}", fileName);
					Stream readerFileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					StreamReader readerFile = new StreamReader(readerFileStream);
					string content = readerFile.ReadToEnd();
					readerFile.Close();

					// Splitting on the separate newline characters leaves empty strings between CR
					// and LF. The whitespace check below drops them.
					string[] readerFileContentArray = content.Split(Environment.NewLine.ToCharArray());
					int nbEvents = 0;
					foreach (var eventXML in readerFileContentArray)
					{
						if (!string.IsNullOrWhiteSpace(eventXML))
						{

							// For example, the lines "<log4j:event ...>",
							// "<log4j:message>...</log4j:message>" and "</log4j:event>" are joined
							// into one string.
							if (eventXML.StartsWith("<log4j:event"))
							{
								nbEvents++;
							}

							// A line opening a new event starts a new entry, and any other line is
							// appended to the current one. Lines before the first event leave
							// nbEvents at 0 and are skipped.
							if (eventXMLs.Count < nbEvents)
							{
								eventXMLs.Add(eventXML);
							}
							else if (nbEvents > 0)
							{
								eventXMLs[nbEvents - 1] = eventXMLs[nbEvents - 1] + eventXML;
							}
						}
					}

					Logger.GetLogger(this).Debug("{0} log events found in {1}", eventXMLs.Count, fileName);
					lines.AddRange(eventXMLs);
				}
			}

			return lines;
		}

		public void Load()
		{
			// Load returns at once, so GetLogEvents called before loading finishes sees only live
			// events.
			Thread logThread = new Thread(LoadLogEvents);
			logThread.Name = string.Format("Loading Logs {0} from files", logType);
			logThread.Start();
		}

		/// <summary>
		/// Insert(0) reverses the order of the parsed entries, putting the last one read first. The
		/// whole batch is then appended after the events already held.
		/// </summary>
		private void LoadLogEvents()
		{
			IList<string> readerContentArray = LoadFiles();

			IList<LogEvent> logEvents = new List<LogEvent>();

			foreach (var readerContent in readerContentArray)
			{
				StringReader stringReader = new StringReader(readerContent);

				XmlTextReader reader = new XmlTextReader(stringReader);
				// Must be put to false to prevent exception on the line "string name = reader.NamespaceURI;"
				reader.Namespaces = false;
				reader.XmlResolver = null;

				LogEvent logEvent = new LogEvent();
				try
				{
					while (reader.Read())
					{
						// End elements carry the same names, which is why the event case checks
						// NodeType before reading attributes.
						switch (reader.Name)
						{
							case "log4j:event":
								if (reader.NodeType != XmlNodeType.Element)
								{
									continue;
								}
								logEvent.Thread = reader.GetAttribute("thread");
								long timestamp = 0;
								long.TryParse(reader.GetAttribute("timestamp"), out timestamp);
								// The log4j timestamp counts milliseconds since 1970, and one
								// millisecond is 10000 ticks: 1000 becomes 1970-01-01 00:00:01
								// UTC, as for live events. A missing or unparsable value
								// gives 0, the epoch itself.
								logEvent.TimeStamp = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddTicks(timestamp * 10000);

								LogLevel logLevelParsed;
								Enum.TryParse<LogLevel>(reader.GetAttribute("level"), true, out logLevelParsed);

								logEvent.Level = logLevelParsed;
								break;

							case "log4j:message":
								logEvent.Message = reader.ReadString();
								break;

							case "log4j:locationInfo":
								logEvent.Class = reader.GetAttribute("class");
								logEvent.Method = reader.GetAttribute("method");
								logEvent.File = reader.GetAttribute("file");
								int line = 0;
								int.TryParse(reader.GetAttribute("line"), out line);
								logEvent.Line = line;
								break;

							case "log4j:throwable":
								logEvent.Exception = reader.ReadString();
								break;

							default:
								break;
						}
					}
				}
				catch (Exception)
				{
					// Manage old clipped log lines that contains exception element => log4j:throwable
				}
				logEvents.Insert(0, logEvent);
			}

			lock (syncObject)
			{
				logEventsList.AddRange(logEvents);
			}

			// File events are not filtered while parsing, so this pass removes those below the
			// minimum. The 8000 cap is applied only when the next live event arrives.
			UpdateConfiguration();

			Logger.GetLogger(this).Debug("Logs for type {0} are loaded", logType);
		}

		/// <summary>
		/// A copy is returned under the lock, so callers can enumerate it while new events are
		/// being added.
		/// </summary>
		public IList<LogEvent> GetLogEvents()
		{
			UpdateConfiguration();
			lock (syncObject)
			{
				return new List<LogEvent>(logEventsList);
			}
		}

	}
	#endregion
}
