/*
 * Coordinates agent task responses through one lazily created shared instance. Responses are
 * queued by Add and leave in arrival order through Dequeue. A list of agent identifiers records
 * the agents currently being worked on, and its size is compared against a limit read from the
 * MaxThread setting. A static dictionary counts the responses still expected for each task id.
 * RemoveAgentWorking pulses wakeUp so that a thread blocked in Wait resumes early, and
 * StartTaskReceiptResponse keeps at most one live receipt-response thread running the supplied
 * engine's TaskReceiptResponse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Miletia.Manager.Engine;
using System.Configuration;
using Miletia.Manager.Common.Utils;
using System.Diagnostics;
using Miletia.Common.Logging;

namespace Miletia.Manager.Engine
{
    public class AgentTaskResponseEngine
    {
        #region Fields

        /// <summary>
        /// Guards only the creation of instance. Each collection below has its own lock.
        /// </summary>
        private static readonly object lockObject = new object();
        
        /// <summary>
        /// Items are appended at the end and taken from index 0. Access is locked on this list
        /// object itself rather than on lockList.
        /// </summary>
        private IList<AgentTaskResponse> agentTaskResponseQueue;
        /// <summary>
        /// Guarded by lockList. It never holds duplicates, because AddAgentWorking refuses an
        /// identifier that is already present.
        /// </summary>
        private IList<Guid> agentsWorking; // List agent with only task response

        private static AgentTaskResponseEngine instance;

        private static object lockList = new object();
        private static object lockThread = new object();

        /// <summary>
        /// Static, but set by the instance constructor, so it holds the configured limit only after
        /// Instance has been read once.
        /// </summary>
        private static int nbThread;
        /// <summary>
        /// Shared by all callers and replaced only under lockThread, once the previous thread is no
        /// longer alive.
        /// </summary>
        private static Thread taskResponseThread;
        public static object wakeUp = new object();
        private static object lockDictionary = new object();

        /// <summary>
        /// Guarded by lockDictionary and created in the constructor. Every static method below
        /// except GetContains dereferences it without a null check, so Instance must have been read
        /// first.
        /// </summary>
        public static Dictionary<int, int> TaskResponseRemaining; // TaskId, Nb of target

        #endregion

        #region Ctor

        public static AgentTaskResponseEngine Instance
        {
            get
            {
                // Double-checked creation. The outer test avoids taking the lock once the instance
                // exists. The inner test stops two threads that both passed the outer test from
                // each constructing an instance.
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new AgentTaskResponseEngine();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Blocks the caller until some thread pulses wakeUp (RemoveAgentWorking pulses after every
        /// agent it removes) or a second has passed: the caller checks its condition outside this
        /// lock, so a pulse sent between that check and this wait would otherwise be lost.
        /// </summary>
        public void Wait()
        {
            lock (wakeUp)
            {
                Monitor.Wait(wakeUp, 1000);
            }
        }

        private AgentTaskResponseEngine()
        {
            // A missing key (null) or a non-integer value makes TryParse fail. For example, "abc"
            // gives 20 and "5" gives 5.
            if (!int.TryParse(ConfigurationManager.AppSettings["MaxThread"], out nbThread))
            {
                nbThread = 20;
            }

            agentTaskResponseQueue = new List<AgentTaskResponse>();
            TaskResponseRemaining = new Dictionary<int, int>();
            agentsWorking = new List<Guid>();
        }

        public bool AgentIsNotWorking(Guid agentIdentifier)
        {

            bool result = false;

            lock (lockList)
            {
                // The predicate scans the whole list. The result is true only when no entry
                // matches and the list exists.
                if (agentsWorking != null &&
                   agentsWorking.Count(guid => guid == agentIdentifier) == 0)
                {
                    result = true;
                }
            }

            return result;
        }

        public bool IsAvailableToThread()
        {
            bool result = false;
            lock (lockList)
            {
                // The test is "< nbThread", so no more than nbThread agents are admitted to work at
                // once.
                if (agentsWorking != null &&
                    agentsWorking.Count() < nbThread)
                {
                    result = true;

                }
            }

            return result;
        }

        public bool RemoveAgentWorking(Guid agentIdentifier)
        {
            bool result = false;

            lock (lockList)
            {
                // When the identifier is absent, the method returns false and sends no pulse.
                if (agentsWorking.Contains(agentIdentifier))
                {
                    agentsWorking.Remove(agentIdentifier);
                    result = true;
                }
            }

            if (result == true)
            {
                // Monitor.Pulse must be called while holding wakeUp's lock. It is taken only after
                // lockList is released, so the two locks are never held together here.
                lock (wakeUp)
                {
                    Monitor.Pulse(wakeUp);
                }
            }
            return result;

        }

        public bool AddAgentWorking(Guid agentIdentifier)
        {
            bool result = false;

            lock (lockList)
            {
                // Does not check nbThread itself; IsAvailableToThread is the method that compares
                // the count against the limit.
                if (!agentsWorking.Contains(agentIdentifier))
                {
                    agentsWorking.Add(agentIdentifier);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Add an agentTaskResponse at the end of the queue
        /// </summary>
        /// <param name="agentTaskResponse">agentTaskResponse to Add</param>
        /// <returns></returns>
        public bool Add(AgentTaskResponse agentTaskResponse)
        {
            bool result = false;

            // A null response, an empty agent identifier or a null Response payload is rejected
            // with false and nothing is queued.
            if (agentTaskResponse != null &&
                agentTaskResponse.AgentIdentifier != Guid.Empty &&
                agentTaskResponse.Response != null)
            {
                lock (agentTaskResponseQueue)
                {
                    agentTaskResponseQueue.Add(agentTaskResponse);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Get the next oldest agentTaskResponse in queue
        /// </summary>
        /// <returns>The agentTaskResponse or null</returns>
        public AgentTaskResponse Dequeue()
        {
            AgentTaskResponse agentTaskResponse = null;
            lock (agentTaskResponseQueue)
            {
                if (agentTaskResponseQueue.Count > 0)
                {
                    agentTaskResponse = agentTaskResponseQueue[0];
                    // Remove deletes the first matching item, which here is the one just read at
                    // index 0.
                    agentTaskResponseQueue.Remove(agentTaskResponse);
                }
            }

            return agentTaskResponse;
        }

        public void StartTaskReceiptResponse(TaskProcessEngine taskProcessEngine)
        {
            lock (lockThread)
            {
                // Start the Receipt Response Queue
                if (taskResponseThread == null ||
                (taskResponseThread != null && !taskResponseThread.IsAlive) ||
                (taskResponseThread != null && taskResponseThread.ThreadState == System.Threading.ThreadState.Stopped))
                {
                    // A new Thread object is created each time because a .NET thread that has
                    // finished cannot be started again.
                    taskResponseThread = new Thread(taskProcessEngine.TaskReceiptResponse);
                    taskResponseThread.Name = "Miletia.ReceiptResponseQueue";
                    taskResponseThread.Start();
                }
            }
        }

        public static bool DecrementTaskResponse(int taskId)
        {
            bool result = false;

            lock (lockDictionary)
            {
                if (TaskResponseRemaining.ContainsKey(taskId))
                {
                    // There is no lower bound: a count of 1 becomes 0 and then -1. An unknown task
                    // id changes nothing and returns false.
                    TaskResponseRemaining[taskId]--;
                    result = true;
                }
            }

            return result;
        }

        public static int GetTaskResponseRemaining(int taskId)
        {
            int result = 0;
            lock (lockDictionary)
            {
                // An unknown task yields 0, the same as a task whose count has reached 0.
                // GetContains tells the two cases apart.
                if (TaskResponseRemaining.ContainsKey(taskId))
                {
                    TaskResponseRemaining.TryGetValue(taskId, out result);
                }
            }

            return result;
        }

        public static bool GetContains(int taskId)
        {
            bool result = false;
            lock (lockDictionary)
            {

                // The only method here that tolerates a null dictionary; in that case it returns
                // false.
                if (TaskResponseRemaining != null)
                {
                    result = TaskResponseRemaining.ContainsKey(taskId);
                }
            }
            return result;
        }

        public static bool AddTaskResponseRemaining(int taskId, int nb)
        {
            bool result = false;

            lock (lockDictionary)
            {

                // The first call stores nb and returns true. Later calls for the same id ignore
                // nb, decrement by one and return false. For example, (7, 3) stores 3, and then
                // (7, 5) leaves 2.
                if (!TaskResponseRemaining.ContainsKey(taskId))
                {
                    TaskResponseRemaining.Add(taskId, nb);
                    result = true;
                }
                else
                {
                    TaskResponseRemaining[taskId]--;
                }
            }

            return result;
        }

        public static bool RemoveTaskResponseRemaining(int taskId)
        {
            bool result = false;
            lock (lockDictionary)
            {
                // Returns false when the task id is absent; no count is kept afterwards, so
                // GetTaskResponseRemaining then reports 0.
                if (TaskResponseRemaining.ContainsKey(taskId))
                {
                    TaskResponseRemaining.Remove(taskId);
                    result = true;
                }
            }

            return result;
        }

        #endregion
    }
}
