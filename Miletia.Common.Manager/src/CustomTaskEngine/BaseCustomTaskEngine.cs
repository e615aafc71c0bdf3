/*
 * Base for a custom task engine that keeps an in-memory queue of elements, looked up by numeric Id
 * or by Guid. All queue access goes through one lock, because a periodic timer calls the
 * subclass's CleanQueue on another thread. T is the concrete engine type: it names the logger and
 * prefixes every log and exit message. U supplies the queue settings. Subclasses provide entry
 * lookup, termination, enable switching and the cleanup itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;
using Timer = System.Timers.Timer;
using System.Timers;
using Miletia.Dao;

namespace Miletia.Common.Manager.CustomTaskEngine
{
    public abstract class BaseCustomTaskEngine<T, U> where T : BaseCustomTaskEngine<T, U>
                                                     where U : ICustomTaskEngineSettings
    {
        //**********************************************************************
        // Properties & Protected Members
        //**********************************************************************

        #region Properties & Protected Members

        protected readonly ILogger _logger;
        /// <summary>
        /// A static field in a generic class exists once per closed type, so all instances of one
        /// concrete engine share this lock, while different engines do not.
        /// </summary>
        protected static readonly object lockInstance = new object();

        protected IList<ICustomTaskEngineElement> Queue
        {
            get;
            set;
        }

        /// <summary>
        /// Ignores an element whose Id is already queued, so Ids stay unique. Calling Get inside
        /// the lock works because C# locks are re-entrant on the same thread.
        /// </summary>
        protected void Add(ICustomTaskEngineElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            lock (lockInstance)
            {
                if (Get(element.Id) == null)
                {
                    Queue.Add(element);
                }
            }
        }

        protected bool Empty()
        {
            bool result = false;
            lock (lockInstance)
            {
                result = Queue.Count == 0;
            }
            return result;
        }

        protected int Count()
        {
            int result = 0;
            lock (lockInstance)
            {
                result = Queue.Count();
            }
            return result;
        }

        protected ICustomTaskEngineElement Get(int elementId)
        {
            ICustomTaskEngineElement result = null;
            lock (lockInstance)
            {
                // SingleOrDefault throws if two elements share the Id; Add prevents that.
                result = Queue.SingleOrDefault(x => x.Id == elementId);
            }
            return result;
        }

        protected ICustomTaskEngineElement Get(Guid identifier)
        {
            ICustomTaskEngineElement result = null;
            lock (lockInstance)
            {
                // SingleOrDefault throws if more than one element has this Guid, and Add only
                // checks Ids.
                result = Queue.SingleOrDefault(x => x.Identifier == identifier);
            }
            return result;
        }

        protected bool Remove(ICustomTaskEngineElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            bool result = false;
            lock (lockInstance)
            {
                // Returns false when the element is not in the queue.
                result = Queue.Remove(element);
            }
            return result;
        }
        #endregion

        //**********************************************************************
        // Constructor(s)
        //**********************************************************************
        #region Constructor(s)
        protected BaseCustomTaskEngine(U settings)
        {
            // Settings must be assigned before the timer is created, because the interval is read
            // from it.
            _logger = Logger.GetLogger(typeof(T), CustomTaskEngineConstants.LOGGER_NAME);
            Settings = settings;
            // CleanQueueTiming is in minutes: 5 gives 5 × 60 × 1000 = 300000 ms.
            // System.Timers.Timer throws ArgumentException for a value of 0 or less.
            Timer cleanQueue = new Timer(Settings.CleanQueueTiming * 60 * 1000);
            cleanQueue.Elapsed += CleanQueue;
            // AutoReset makes the cleanup repeat on every interval instead of running once.
            cleanQueue.AutoReset = true;
            cleanQueue.Enabled = true;
            Queue = new List<ICustomTaskEngineElement>();
        }
        #endregion

        //**********************************************************************
        // Property(ies)
        //**********************************************************************
        #region Property(ies)
        protected U Settings { get; }

        /// <summary>
        /// Only read and written by subclasses.
        /// </summary>
        protected bool StopProcessing { get; set; }
        #endregion


        /// <summary>
        /// Builds the exception but does not throw it; the caller throws it. For example, engine
        /// "X" with id "7", msg "m" and reason "r" gives "X : 7 : m : r", and adding reasonValue
        /// "v" appends " : v".
        /// </summary>
        protected ExitCustomTaskEngineException ExitQueueProcess(string id, string msg, string reason, string reasonValue = null)
        {
            StringBuilder message = new StringBuilder();
            if (reasonValue != null)
            {
                message.AppendFormat("{0} : {1} : {2} : {3} : {4}", typeof(T).Name, id, msg, reason, reasonValue);
            }
            else
            {
                message.AppendFormat("{0} : {1} : {2} : {3}", typeof(T).Name, id, msg, reason);
            }
            return new ExitCustomTaskEngineException(message.ToString());
        }

        protected void LogDebug(string id, string msg)
        {
            StringBuilder message = new StringBuilder();
            message.AppendFormat("{0} : {1} : {2}", typeof(T).Name, id, msg);
            _logger.Debug(message.ToString());
        }

        protected void LogInfo(string id, string msg, string msgInfo)
        {
            StringBuilder message = new StringBuilder();
            message.AppendFormat("{0} : {1} : {2} : {3}", typeof(T).Name, id, msg, msgInfo);
            _logger.Info(message.ToString());
        }

        protected void LogWarn(string id, string msg)
        {
            StringBuilder message = new StringBuilder();
            message.AppendFormat("{0} : {1} : {2}", typeof(T).Name, id, msg);
            _logger.Warn(message.ToString());
        }

        /// <summary>
        /// The stack trace is logged again as a separate entry after the message and exception.
        /// </summary>
        protected void LogError(string msg, Exception ex)
        {
            StringBuilder message = new StringBuilder();
            message.AppendFormat("{0} : {1}", typeof(T).Name, msg);
            _logger.Error(message.ToString(), ex);
            _logger.Error(ex.StackTrace);
        }

        //**********************************************************************
        // Abstract Method(s)
        //**********************************************************************
        #region Abstract Method(s)

        public abstract bool TerminateProcess(IDaoContext context, Guid identifier);

        /// <summary>
        /// With allowCreation set, a subclass may create an entry when none matches the identifier.
        /// </summary>
        public abstract ICustomTaskEngineElement CheckEntry(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, bool allowCreation = false);

        /// <summary>
        /// Wired to the timer's Elapsed event, so it runs on a timer thread while callers may also
        /// be using the queue.
        /// </summary>
        protected abstract void CleanQueue(object source, ElapsedEventArgs e);

        #endregion

        public abstract void SwitchEnabledState(bool enabled, OSFamily osFamily);
    }

    /// <summary>
    /// Carries the formatted message built by ExitQueueProcess.
    /// </summary>
    public class ExitCustomTaskEngineException : Exception
    {
        public ExitCustomTaskEngineException(string msg) : base(msg)
        {
        }
    }
}
