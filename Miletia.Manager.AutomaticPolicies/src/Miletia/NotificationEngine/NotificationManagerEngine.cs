/*
 * Turns trigger events into stored notifications and per-user notification links, and builds the
 * grouped view of a user's notifications. Add queues a cloned trigger and starts one dispatcher
 * thread if none is running. The dispatcher takes triggers in FIFO order and starts a worker
 * thread for each, blocking while 50 workers are in flight until a finishing worker pulses
 * waitLock. Each worker opens its own DAO transaction, builds NotificationPoco records, saves
 * them, and links each visible one to the active users picked by role and scope.
 * CreateNotifications and MarkAsRead instead run inside the caller's transaction and use the
 * notification_mix_threshold setting to group a user's stored notifications or remove them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Miletia.Async;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Wrapper;
using Miletia.Manager.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Utils;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.NotificationEngine
{
    /// <summary>
    /// The engine is creating notifications by running in separated thread.
    /// </summary>
    public class NotificationManagerEngine
    {
        /// <summary>
        /// The instance
        /// </summary>
        private static NotificationManagerEngine _instance;

        /// <summary>
        /// The nb threads
        /// </summary>
        private readonly int nbThreads = 50; // To prevent too many active threads

        /// <summary>
        /// The trigger data queue
        /// </summary>
        private readonly IList<ITriggerData> triggerDataQueue = new List<ITriggerData>();

        /// <summary>
        /// The thread
        /// </summary>
        private Thread thread;

        /// <summary>
        /// The trigger data list
        /// </summary>
        private readonly IList<ITriggerData> triggerDataList = new List<ITriggerData>();

        /// <summary>
        /// The trigger data list lock
        /// </summary>
        private readonly object triggerDataListLock = new object();

        /// <summary>
        /// The wait lock
        /// </summary>
        private readonly object waitLock = new object();

        /// <summary>
        /// The thread lock
        /// </summary>
        private readonly object threadLock = new object();

        /// <summary>
        /// The dao factory
        /// </summary>
        private DaoFactory daoFactory = new DaoFactory();

        /// <summary>
        /// The wrapper dao manager configuration
        /// </summary>
        private IWrapperDaoManagerConfiguration wrapperDaoManagerConfiguration = new WrapperDaoManagerConfiguration();

        /// <summary>
        /// The asynchronous engine
        /// </summary>
        private readonly AsyncRequestEngine _asyncEngine = AsyncRequestEngine.Instance;

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public static void Initialize()
        {
            // Exceptions from building the engine, including from field initializers such as the
            // DAO factory and configuration wrapper, are logged and swallowed. If construction
            // fails, Instance stays null and callers must check it before use.
            try
            {
                // EnsureInitialized runs the factory only while _instance is still null, so
                // calling Initialize again keeps the same engine and simply reassigns Instance to
                // it.
                Instance = LazyInitializer.EnsureInitialized(ref _instance, () => new NotificationManagerEngine());
            }
            catch (Exception ex)
            {
                // The logger is keyed by type because no engine instance exists when construction
                // fails.
                Logger.GetLogger(typeof (NotificationManagerEngine)).Error("Unable to initialize the notification manager engine", ex);
            }
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        public static NotificationManagerEngine Instance { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationManagerEngine" /> class.
        /// </summary>
        private NotificationManagerEngine()
        {
        }

        /// <summary>
        /// Sets the dao factory.
        /// </summary>
        /// <param name="daoFactory">The dao factory.</param>
        public void SetDaoFactory(DaoFactory daoFactory)
        {
            // The new factory is used by later workers and by the transaction-based public
            // methods. The field is read without a lock and each DAO is created from it on demand,
            // so set it before any trigger is added.
            this.daoFactory = daoFactory;
        }

        /// <summary>
        /// Sets the wrapper dao manager configuration.
        /// </summary>
        /// <param name="wrapperDaoManagerConfiguration">The wrapper dao manager configuration.</param>
        public void SetWrapperDaoManagerConfiguration(IWrapperDaoManagerConfiguration wrapperDaoManagerConfiguration)
        {
            // Only the two CreateNotifications overloads read the threshold through this wrapper.
            // MarkAsRead reads the same key from DaoManagerConfiguration directly, so replacing
            // the wrapper does not change the threshold MarkAsRead uses.
            this.wrapperDaoManagerConfiguration = wrapperDaoManagerConfiguration;
        }

        /// <summary>
        /// Starts the engine.
        /// </summary>
        private void StartEngine()
        {
            // threadLock makes the check-and-create step atomic, so two concurrent Add calls
            // cannot both see a missing dispatcher and start two loops over the same queue.
            lock (threadLock)
            {
                // ThreadLoop returns once the queue is empty, so the dispatcher is expected to end
                // between bursts. A new thread is created only when there is none or the previous
                // one has finished. A live dispatcher is reused and will dequeue the item that was
                // just added.
                if (thread == null || thread.IsAlive == false || thread.ThreadState == ThreadState.Stopped)
                {
                    // IsBackground keeps its default of false, so a running dispatcher keeps the
                    // process alive until the queue is drained.
                    thread = new Thread(ThreadLoop)
                                 {
                                     Name = string.Format("Engine thread : {0}", GetType().Name)
                                 };

                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Stops the engine.
        /// </summary>
        public void StopEngine()
        {
            // Only the dispatcher is stopped. ThreadLoop does not keep the worker threads it
            // starts, so workers already processing triggers run to completion.
            if (thread != null && thread.IsAlive)
            {
                // A dispatcher blocked in Monitor.Wait, waiting for a free worker slot, is in the
                // WaitSleepJoin state, and Interrupt wakes it with a ThreadInterruptedException.
                if (thread.ThreadState == ThreadState.WaitSleepJoin)
                {
                    thread.Interrupt();
                }

                thread.Abort();
            }
        }

        /// <summary>
        /// Waits this instance.
        /// </summary>
        private void Wait()
        {
            // Wait has no timeout. The dispatcher depends entirely on RemoveTriggerData pulsing
            // waitLock when a worker finishes, so the slot count is rechecked under the lock
            // before waiting.
            lock (waitLock)
            {
                if (!CanStartThread)
                {
                    // Monitor.Wait releases waitLock while blocked and takes it back before
                    // returning. A pulse only means a slot may have freed, so ThreadLoop calls
                    // CanStartThread again in its own loop instead of trusting the wake-up.
                    Monitor.Wait(waitLock);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can start thread.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can start thread; otherwise, <c>false</c>.
        /// </value>
        private bool CanStartThread
        {
            get
            {
                // A worker slot is free while the in-flight list holds fewer than nbThreads
                // entries. With 49 triggers in flight the result is true, and with 50 it is false.
                var result = false;

                // The count is read under triggerDataListLock because workers remove their entries
                // from other threads. Wait calls this while holding waitLock, and
                // RemoveTriggerData releases triggerDataListLock before it takes waitLock, so the
                // two locks are never nested in opposite order.
                lock (triggerDataListLock)
                {
                    result = triggerDataList != null && triggerDataList.Count < nbThreads;
                }

                return result;
            }
        }

        /// <summary>
        /// Adds the specified trigger data.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        public void Add(ITriggerData triggerData)
        {
            // A null trigger is ignored and does not start the dispatcher. Otherwise the queue
            // receives the result of Utils.Clone, not the caller's object.
            var shouldStart = false;

            if (triggerDataQueue != null && triggerData != null)
            {
                var cloneTriggerData = Utils.Clone(triggerData);

                // The queue list doubles as its own lock object, and Dequeue locks the same list.
                lock (triggerDataQueue)
                {
                    triggerDataQueue.Add(cloneTriggerData);
                    // The flag is set only after the item is in the queue. StartEngine runs after
                    // the queue lock is released, so the queue lock and threadLock are never held
                    // together.
                    shouldStart = true;
                }
            }

            if (shouldStart)
            {
                StartEngine();
            }
        }

        /// <summary>
        /// Dequeues this instance.
        /// </summary>
        /// <returns></returns>
        private ITriggerData Dequeue()
        {
            // Returns the oldest queued trigger, or null when the queue is empty. ThreadLoop
            // treats that null as its signal to exit.
            ITriggerData result = null;

            if (triggerDataQueue != null)
            {
                lock (triggerDataQueue)
                {
                    if (triggerDataQueue.Count > 0)
                    {
                        // Taking index 0 gives first-in-first-out order. Remove then deletes the
                        // first equal element, which is this same index-0 entry, and shifts the
                        // remaining items down by one.
                        result = triggerDataQueue[0];
                        triggerDataQueue.Remove(result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds the trigger data.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private bool AddTriggerData(ITriggerData triggerData)
        {
            // Returns true only when the trigger was not already in flight. Contains relies on the
            // trigger type's equality, so an equal trigger that is already present is not added a
            // second time and does not use another slot.
            var result = false;

            lock (triggerDataListLock)
            {
                if (!triggerDataList.Contains(triggerData))
                {
                    triggerDataList.Add(triggerData);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the trigger data.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private bool RemoveTriggerData(ITriggerData triggerData)
        {
            var result = false;
            // Freeing a slot and waking the dispatcher are separate steps. The pulse is sent only
            // when an entry was actually removed.
            lock (triggerDataListLock)
            {
                if (triggerDataList.Contains(triggerData))
                {
                    triggerDataList.Remove(triggerData);
                    result = true;
                }
            }

            if (result)
            {
                // Pulse is sent under waitLock. Either the dispatcher is already in Monitor.Wait
                // and is woken, or it has not yet taken waitLock and will see the lower count when
                // it calls CanStartThread, so a completion cannot slip between its check and its
                // wait. Pulse wakes at most one waiter, and only the dispatcher waits on this
                // lock.
                lock (waitLock)
                    Monitor.Pulse(waitLock);
            }

            return result;
        }

        /// <summary>
        /// Threads the loop.
        /// </summary>
        private void ThreadLoop()
        {
            ITriggerData triggerData;

            // Drains the queue and then returns. For example, with 120 triggers queued, 50 workers
            // start at once, the dispatcher waits, and each finishing worker lets one more start
            // until the queue is empty.
            while ((triggerData = Dequeue()) != null)
            {
                while (!CanStartThread)
                {
                    Wait();
                }

                // The trigger is counted as in flight before its worker starts. This way the next
                // CanStartThread check already sees the new worker and cannot go past 50.
                AddTriggerData(triggerData);
                // Each trigger gets its own new thread, named from the trigger type and recipe id,
                // and the trigger is passed as the thread argument.
                new Thread(ProcessNotification)
                    {
                        Name = string.Format("ProcessNotification_{0}_{1}", triggerData.TriggerType, triggerData.RecipeId)
                    }.Start(triggerData);
            }
        }

        /// <summary>
        /// Processes the notification.
        /// </summary>
        /// <param name="argument"></param>
        private void ProcessNotification(object argument)
        {
            // Works inside a transaction of its own, created from the current factory, so each
            // trigger commits or fails on its own.
            var triggerData = argument as ITriggerData;
            if (triggerData == null) return;

            DaoTransaction transaction = daoFactory.CreateDaoTransaction();
            try
            {
                transaction.Begin();
                ProcessNotification(triggerData, transaction);
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown. An exception left unhandled on a worker
                // thread would end the process.
                Logger.GetLogger(this).Error(e);
            }
            finally
            {
                if (transaction != null)
                {
                    // Because these steps run in finally, the slot is freed on success and on
                    // failure alike. Without RemoveTriggerData here, each failed trigger would use
                    // up a slot for good, and after 50 such failures the dispatcher would wait
                    // forever.
                    transaction.CloseSession();
                }
                RemoveTriggerData(triggerData);
            }
        }

        /// <summary>
        /// Processes the notification.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <param name="transaction">The transaction.</param>
        private void ProcessNotification(ITriggerData triggerData, DaoTransaction transaction)
        {
            // May return null or an empty list: the per-type builders return null when the trigger
            // has no target, and unhandled trigger types yield an empty list. Recipe run counters
            // may still have been updated, and the Commit after this block saves them in either
            // case.
            IList<Manager.Common.Domain.WebManager.NotificationPoco> notifications = CreateNotificationsFromTrigger(transaction, triggerData);
            if (notifications != null && notifications.Count > 0)
            {
                var daoUser = daoFactory.CreateDaoUser(transaction);
                var daoNotification = daoFactory.CreateDaoNotification(transaction);
                var daoUserNotification = daoFactory.CreateDaoUserNotification(transaction);
                // The superadmin profile is loaded once by name. It is used both as the fallback
                // audience and to skip the scope check for its members.
                var superAdminProfile = daoFactory.CreateDaoUserProfile(transaction).GetByName("superadmin");
                foreach (var notification in notifications)
                {
                    // Every notification is saved, hidden ones included. Only visible ones get
                    // per-user links below, so hidden notifications are stored but never
                    // delivered.
                    daoNotification.Save(notification);

                    if (!notification.Hidden)
                    {
                        var roles = GetNotificationRoles(notification);
                        // Users holding any of the roles are collected per role. A user with two
                        // matching roles is kept once. A type with no roles goes to all users.
                        var users = roles.Count != 0 ? roles.SelectMany(daoUser.FindUsersInRole).Distinct().ToList() : daoUser.GetAll();
                        // When neither the roles nor the full user list gives anyone, users of the
                        // superadmin profile receive the notification instead.
                        if (users.Count == 0)
                        {
                            users = daoUser.GetAllFromProfile(superAdminProfile);
                        }

                        // Inactive users are skipped whatever their roles.
                        foreach (var user in from x in users where x.IsActivate select x)
                        {
                            // Notifications with TargetId 0 and members of the superadmin profile
                            // skip the scope check. IsInScope is given the whole trigger, not this
                            // notification, so every notification built from a multi-agent trigger
                            // reaches the same set of users.
                            if (notification.TargetId == 0 ||
                                user.Profile == superAdminProfile ||
                                IsInScope(transaction, triggerData, user))
                            {
                                var userNotification = new Manager.Common.Domain.WebManager.UserNotificationPoco
                                {
                                    Notification = notification,
                                    User = user
                                };
                                // Each user link is saved in the worker's transaction and is
                                // written by the Commit that follows the loop.
                                daoUserNotification.Save(userNotification);
                            }
                        }
                    }
                }

                Logger.GetLogger(this).Debug("Update Notification Center");
            }
            transaction.Commit();
            transaction.CloseSession();
        }

        /// <summary>
        /// Creates the notification with recipe.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private Notification CreateNotificationWithRecipe(DaoTransaction transaction, UserPoco user, NotificationPoco notification, ITriggerData triggerData)
        {
            Notification result = null;
            // Loads every notification this user holds for the same recipe. When there are none,
            // no view is built.
            var siblings = daoFactory.CreateDaoUserNotification(transaction).GetNotificationsWithRecipe(user, notification.RecipeId);
            if (siblings.Count > 0)
            {
                // Passing triggerData makes the list overload skip the CanProcessNotification
                // check on the newest sibling, because the trigger that was just processed is
                // taken as proof that its target exists.
                result = CreateNotificationWithRecipe(transaction, user, siblings, triggerData);
                if (result != null)
                {
                    SpecializePublisher(transaction, user, result, notification.PublisherType, notification.PublisherId);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the notification without recipe.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="threshold">The threshold.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private Notification CreateNotificationWithoutRecipe(DaoTransaction transaction, UserPoco user, NotificationPoco notification, int threshold, ITriggerData triggerData)
        {
            Notification result = null;
            var daoUserNotification = daoFactory.CreateDaoUserNotification(transaction);

            // Group-collect notifications are grouped by their target group. Every other type is
            // grouped by identical notifications.
            if (notification.Type == TriggerType.deviceCollect_InGroup)
            {
                var history = daoUserNotification.GetNotificationsByTargetGroupForUser(user, notification.TargetGroup);
                // Grouping starts above the threshold. For example, with a threshold of 3, four
                // group notifications produce one combined entry with a count of 4, while three
                // produce a single entry with its history. A threshold of 0 groups any non-empty
                // list.
                if (history.Count > threshold)
                {
                    // The anchor is history[0], in whatever order the DAO returns. The other
                    // branch sorts by CreationDate first.
                    result = CreateNotificationWithType(transaction, history[0], history, triggerData);
                }
                else
                {
                    // Below the threshold, the history is reloaded for this one notification and
                    // shown as a single entry with its earlier events.
                    history = daoUserNotification.GetHistoryNotificationsForUser(user, notification);
                    result = CreateNotificationWithHistory(transaction, user, notification, history, triggerData);
                }
            }
            else
            {
                var siblings = daoUserNotification.GetSameNotifications(user, notification);
                if (siblings.Count > threshold)
                {
                    // The newest sibling by CreationDate becomes the anchor, so the combined entry
                    // carries its Id and date.
                    var sibling = siblings.OrderByDescending(x => x.CreationDate).First();
                    result = CreateNotificationWithType(transaction, sibling, siblings, triggerData);
                }
                else
                {
                    // Below the threshold, the history is every notification the user holds on the
                    // same target type and id, whatever the trigger type.
                    siblings = daoUserNotification.GetNotificationsByTarget(user, notification.TargetType, notification.TargetId);
                    result = CreateNotificationWithHistory(transaction, user, notification, siblings, triggerData);
                }
            }

            if (result != null)
            {
                SpecializePublisher(transaction, user, result, notification.PublisherType, notification.PublisherId);
            }

            return result;
        }

        /// <summary>
        /// Creates all notifications with recipe.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        private IList<Notification> CreateAllNotificationsWithRecipe(DaoTransaction transaction, UserPoco user)
        {
            // Builds one combined entry per recipe id that the user has notifications for. No
            // trigger is passed, so each entry's newest notification must pass
            // CanProcessNotification, which can delete links to targets that no longer exist.
            IList<Notification> result = new List<Notification>();
            var daoUserNotification = daoFactory.CreateDaoUserNotification(transaction);

            foreach (var recipeId in daoUserNotification.GetRecipeIdsForUser(user))
            {
                var siblings = daoUserNotification.GetNotificationsWithRecipeForUser(user, recipeId);
                var notification = CreateNotificationWithRecipe(transaction, user, siblings);
                if (notification != null)
                {
                    SpecializePublisher(transaction, user, notification, PublisherType.Recipe, recipeId);
                    result.Add(notification);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates all notifications without recipe by type.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="daoUserNotification">The dao user notification.</param>
        /// <param name="user">The user.</param>
        /// <param name="threshold">The threshold.</param>
        /// <param name="triggerType">Type of the trigger.</param>
        /// <returns></returns>
        private IList<Notification> CreateAllNotificationsWithoutRecipeByType(DaoTransaction transaction, DaoUserNotification daoUserNotification, UserPoco user, int threshold, TriggerType triggerType)
        {
            var result = new List<Notification>();

            // Each publisher detail supplies a publisher type, a publisher id and the number of
            // this user's notifications of this trigger type from that publisher.
            foreach (var triggerPublisherDetail in daoUserNotification.GetPublishersForUserAndType(user, triggerType))
            {
                // Group-collect notifications never use per-publisher grouping. They always go to
                // the branch that groups by target group.
                if (triggerPublisherDetail.Count > threshold && triggerType != TriggerType.deviceCollect_InGroup)
                {
                    var siblings = daoUserNotification.GetNotificationsByPublisherForUserWithType(user, triggerType, triggerPublisherDetail.Type, triggerPublisherDetail.Id);
                    // Grouping by publisher anchors the combined entry on the first sibling
                    // returned. The sibling list is not filtered here, so NotificationsIds keeps
                    // every id, even those whose target no longer exists.
                    var notification = CreateNotificationWithType(transaction, siblings[0], siblings);
                    if (notification != null)
                    {
                        SpecializePublisher(transaction, user, notification, triggerPublisherDetail.Type, triggerPublisherDetail.Id);
                        result.Add(notification);
                    }
                }
                else
                {
                    if (triggerType == TriggerType.deviceCollect_InGroup)
                    {
                        // This loop goes over every target group the user has notifications for,
                        // not only groups linked to the current publisher. It runs once for each
                        // publisher entry returned for this trigger type.
                        var targetGroups = daoUserNotification.GetTargetGroupsForUser(user);
                        foreach (var targetGroup in targetGroups)
                        {
                            var groupSiblings = daoUserNotification.GetNotificationsByTargetGroupForUser(user, targetGroup);
                            // Same threshold rule as elsewhere. With a threshold of 2, a group
                            // with 5 notifications gives one combined entry, and a group with 2
                            // gives one history entry per notification.
                            if (groupSiblings.Count > threshold)
                            {
                                var groupNotification = CreateNotificationWithType(transaction, groupSiblings[0], groupSiblings);
                                if (groupNotification != null)
                                {
                                    SpecializePublisher(transaction, user, groupNotification, triggerPublisherDetail.Type, triggerPublisherDetail.Id);
                                    result.Add(groupNotification);
                                }
                            }
                            else
                            {
                                foreach (var notification in groupSiblings)
                                {
                                    var histories = daoUserNotification.GetHistoryNotificationsForUser(user, notification);
                                    // Each notification anchors its own history entry, so a group
                                    // below the threshold can add several entries.
                                    var notificationWithHistory = CreateNotificationWithHistory(transaction, user, notification, histories);
                                    if (notification != null && notificationWithHistory != null)
                                    {
                                        SpecializePublisher(transaction, user, notificationWithHistory, notification.PublisherType, notification.PublisherId);
                                        result.Add(notificationWithHistory);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var siblings = daoUserNotification.GetNotificationsByPublisherForUserWithType(user, triggerType, triggerPublisherDetail.Type, triggerPublisherDetail.Id);
                        foreach (var notification in siblings)
                        {
                            // Below the threshold, each notification from this publisher is shown
                            // through its history. It is skipped when the history is empty.
                            var histories = daoUserNotification.GetHistoryNotificationsForUser(user, notification);
                            if (histories.Count > 0)
                            {
                                // The entry is anchored on histories[0], as returned by the DAO,
                                // rather than on the notification whose history was looked up.
                                var notificationWithHistory = CreateNotificationWithHistory(transaction, user, histories[0], histories);
                                if (notificationWithHistory != null)
                                {
                                    SpecializePublisher(transaction, user, notificationWithHistory, notification.PublisherType, notification.PublisherId);
                                    result.Add(notificationWithHistory);
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates all notifications without recipe.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="threshold">The threshold.</param>
        /// <returns></returns>
        private IList<Notification> CreateAllNotificationsWithoutRecipe(DaoTransaction transaction, UserPoco user, int threshold)
        {
            var result = new List<Notification>();
            var daoUserNotification = daoFactory.CreateDaoUserNotification(transaction);

            // Goes through every trigger type the user holds notifications for and adds each
            // type's entries in that order.
            foreach (var triggerType in daoUserNotification.GetTriggerTypesForUser(user))
            {
                var notifications = CreateAllNotificationsWithoutRecipeByType(transaction, daoUserNotification, user, threshold, triggerType);
                if (notifications.Count > 0)
                {
                    result.AddRange(notifications);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the notifications.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public IList<Notification> CreateNotifications(DaoTransaction transaction, UserPoco user)
        {
            // Returns null when the transaction or the user is null, and otherwise a list that may
            // be empty.
            List<Notification> result = null;

            if (transaction != null && user != null)
            {
                result = new List<Notification>();
                int threshold;
                // If the setting is missing or not an integer, TryParse leaves threshold at 0, so
                // any non-empty set of siblings is grouped.
                int.TryParse(wrapperDaoManagerConfiguration.GetConfig("notification_mix_threshold"), out threshold);

                // Recipe entries come first in the result, followed by the entries grouped by
                // trigger type.
                var notifications = CreateAllNotificationsWithRecipe(transaction, user);
                if (notifications.Count > 0)
                {
                    result.AddRange(notifications);
                }
                var notificationsWithoutRecipe = CreateAllNotificationsWithoutRecipe(transaction, user, threshold);
                if (notificationsWithoutRecipe.Count > 0)
                {
                    result.AddRange(notificationsWithoutRecipe);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the notifications.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <param name="user">The user.</param>
        /// <param name="notificationPoco">The notification poco.</param>
        /// <returns></returns>
        public IList<Notification> CreateNotifications(DaoTransaction transaction, ITriggerData triggerData, UserPoco user, NotificationPoco notificationPoco)
        {
            // Builds the view for one just-created notification, for example after a worker has
            // stored it. It returns null on a null transaction or user, and an empty list when the
            // notification is null or yields no view.
            List<Notification> result = null;

            if (transaction != null && user != null)
            {
                result = new List<Notification>();
                int threshold;
                int.TryParse(wrapperDaoManagerConfiguration.GetConfig("notification_mix_threshold"), out threshold);

                if (notificationPoco != null)
                {
                    // A non-zero RecipeId sends the notification to the recipe grouping. Otherwise
                    // the threshold decides between a combined entry and a history entry. The
                    // trigger is passed along so the target existence check on the anchor is
                    // skipped.
                    var notification = notificationPoco.RecipeId != 0 ? CreateNotificationWithRecipe(transaction, user, notificationPoco, triggerData) : CreateNotificationWithoutRecipe(transaction, user, notificationPoco, threshold, triggerData);
                    if (notification != null)
                    {
                        result.Add(notification);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Updates the notification center.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="notifications">The notifications.</param>
        public void UpdateNotificationCenter(string user, IEnumerable<IAsyncRequestData> notifications)
        {
            // Nothing is pushed when the user has no session. The notifications are turned into a
            // list only when a session exists.
            var sessionId = SessionManager.Instance.GetSessionId(user);
            if (sessionId != null)
            {
                _asyncEngine.UpdateNotificationCenter(sessionId, notifications.ToList());
            }
        }

        /// <summary>
        /// Automatic policies has been completed for this recipe.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="sibling">The sibling.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private Notification CreateNotificationWithRecipe(DaoTransaction transaction, UserPoco user, IList<NotificationPoco> sibling, ITriggerData triggerData = null)
        {
            Notification result = null;

            if (sibling != null && sibling.Count > 0)
            {
                // The newest sibling by CreationDate is the anchor and supplies the entry's Id,
                // date and TargetId.
                var notification = sibling.OrderByDescending(x => x.CreationDate).FirstOrDefault();

                if (notification != null)
                {
                    // With no trigger, the anchor must pass CanProcessNotification, which may also
                    // delete the links of a target that no longer exists.
                    var shouldProcess = triggerData != null || CanProcessNotification(transaction, notification);
                    if (shouldProcess && notification.RecipeId != 0)
                    {
                        var recipe = daoFactory.CreateDaoRecipe(transaction).Get(notification.RecipeId);
                        // A recipe that has been deleted or hidden suppresses the whole entry,
                        // even when a trigger was given.
                        shouldProcess = recipe != null && !recipe.Hidden;
                    }

                    if (shouldProcess)
                    {
                        // Siblings whose target no longer exists are dropped and their links
                        // deleted as a side effect. The anchor's own Id can therefore be missing
                        // from NotificationsIds. For example, with 5 siblings of which 2 point at
                        // deleted targets, NotificationsIds holds 3 ids and the title count is 3.
                        sibling = sibling.Where(x => CanProcessNotification(transaction, x)).ToList();

                        var notif = new Notification
                        {
                            Id = notification.Id,
                            CreationDate = notification.CreationDate,
                            Type = TriggerType.automaticRecipeResult,
                            Title = new object[] { "NotificationCenter_Title_AutomaticPolicy" },
                            TargetId = notification.TargetId,
                            TargetType = TargetType.Recipe,
                            NotificationsIds = sibling.Select(x => x.Id).ToArray()
                        };

                        result = notif;

                        // The title set in the initializer is replaced here by one that includes
                        // the filtered sibling count.
                        SpecializeAutomaticPolicyNotification(transaction, user, notification, result, sibling.Count);
                    }
                }
            }

            return result;
        }

        ///<summary>
        /// Deletes the target is done.
        ///</summary>
        ///<param name="transaction">The transaction.</param>
        ///<param name="notification">The notification.</param>
        private void DeleteFromTarget(DaoTransaction transaction, NotificationPoco notification)
        {
            // Deletes the links of every user, not just the current one, and leaves the
            // NotificationPoco records in place.
            var daoUserNotification = daoFactory.CreateDaoUserNotification(transaction);
            IList<UserNotificationPoco> list = null;

            // Recipe-result notifications with a recipe id are removed by recipe. All others are
            // removed by target type and id.
            if (notification.RecipeId != 0 && notification.Type == TriggerType.automaticRecipeResult)
            {
                list = daoUserNotification.GetFromRecipe(notification.RecipeId);
            }
            else
            {
                list = daoUserNotification.GetFromTarget(notification.TargetType, notification.TargetId);
            }

            foreach (var userNotification in list)
            {
                daoUserNotification.Delete(userNotification);
            }
        }

        ///<summary>
        /// Determines whether this instance [can process notification] the specified notification.
        ///</summary>
        ///<param name="transaction">The transaction.</param>
        ///<param name="notification">The notification.</param>
        private bool CanProcessNotification(DaoTransaction transaction, NotificationPoco notification)
        {
            // A hidden notification returns false at once and its links are kept.
            var result = !notification.Hidden;
            var valueToReturn = true;

            if (result)
            {
                switch (notification.TargetType)
                {
                    case TargetType.Recipe:
                        // For recipe results the recipe is looked up by RecipeId. For other
                        // recipe-targeted notifications TargetId is the recipe id.
                        result = daoFactory.CreateDaoRecipe(transaction).Get(notification.Type == TriggerType.automaticRecipeResult ? notification.RecipeId : notification.TargetId) != null;
                        break;
                    case TargetType.IncidentManagement:
                        result = daoFactory.CreateDaoIncidentManagement(transaction).Get(notification.TargetId) != null;
                        break;
                    case TargetType.MonitoringRule:
                        result = daoFactory.CreateDaoMonitoringRule(transaction).Get(notification.TargetId) != null;
                        break;
                    case TargetType.TaskTemplate:
                        result = daoFactory.CreateDaoTemplate(transaction).Get(notification.TargetId) != null;
                        break;
                    // A missing task fails the check and its links are deleted. A task that exists
                    // but is hidden also fails, but valueToReturn is cleared so its links are
                    // kept.
                    case TargetType.Task:
                        {
                            var task = daoFactory.CreateDaoTask(transaction).Get(notification.TargetId);
                            if (task != null)
                            {
                                if (task.Hidden)
                                {
                                    result = valueToReturn = false;
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        break;
                    case TargetType.FileManager:
                        result = daoFactory.CreateDaoFileBase(transaction).Get(notification.TargetId) != null;
                        break;
                }
                // Target types without a case, such as agents, keep the result true and are never
                // deleted here. The deletion happens in the caller's transaction and is saved only
                // if that transaction commits.
                if (!result && valueToReturn)
                {
                    DeleteFromTarget(transaction, notification);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the notification with type.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="sibling">The sibling.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private Notification CreateNotificationWithType(DaoTransaction transaction, NotificationPoco notification, IList<NotificationPoco> sibling, ITriggerData triggerData = null)
        {
            Notification result = null;

            // Requires an anchor and at least one sibling. When a trigger is passed, the existence
            // check on the anchor is skipped.
            if (notification != null && sibling != null && sibling.Count > 0)
            {
                if ((triggerData != null) || CanProcessNotification(transaction, notification))
                {
                    // The title holds a resource key built from the type's stored name, followed
                    // by the sibling count.
                    object[] title = { "NotificationCenter_ConcatTitle_" + notification.Type.StoredName(), sibling.Count };

                    // For group-collect notifications with a known group, a detailed key is used
                    // and the group name is appended. If the group lookup fails, the plain title
                    // is kept.
                    if (notification.Type == TriggerType.deviceCollect_InGroup && notification.TargetGroup != 0)
                    {
                        var targetGroup = daoFactory.CreateDaoGroupManual(transaction).Get(notification.TargetGroup);
                        if (targetGroup != null)
                        {
                            title = new object[] { "NotificationCenter_ConcatTitle_" + notification.Type.StoredName() + "WithDetail", sibling.Count, targetGroup.Name };
                        }
                    }

                    result = new Notification
                                 {
                                     Id = notification.Id,
                                     CreationDate = notification.CreationDate,
                                     Type = notification.Type,
                                     Title = title,
                                     TargetId = notification.TargetId,
                                     TargetType = notification.TargetType,
                                     NotificationsIds = sibling.Select(x => x.Id).ToList()
                                 };
                }
            }

            return result ;
        }

        /// <summary>
        /// Creates the notification with history.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="history">The history.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private Notification CreateNotificationWithHistory(DaoTransaction transaction, UserPoco user, NotificationPoco notification, IList<NotificationPoco> history, ITriggerData triggerData = null)
        {
            Notification result = null;

            if (notification != null)
            {
                // With a trigger the anchor is trusted. Without one it must pass
                // CanProcessNotification, which can delete stale links.
                if ((triggerData != null) || CanProcessNotification(transaction, notification))
                {
                    result = new Notification
                                 {
                                     Id = notification.Id,
                                     CreationDate = notification.CreationDate,
                                     Type = notification.Type,
                                     Title = new object[] { "NotificationCenter_Title_" + notification.Type.StoredName() },
                                     TargetId = notification.TargetId,
                                     TargetType = notification.TargetType
                                 };

                    // With no history, NotificationsIds and Events are left unset.
                    if (history != null && history.Count > 0)
                    {
                        // Only entries whose Id is not greater than the anchor's, and whose target
                        // still exists, are kept. For example, with an anchor id of 10 and history
                        // ids 7, 10 and 12, id 12 is dropped, NotificationsIds becomes [7, 10],
                        // and Events holds one item, for id 7.
                        history = history.Where(x => x.Id <= result.Id).Where(x => CanProcessNotification(transaction, x)).ToList();

                        result.NotificationsIds = history.Select(x => x.Id).ToArray();
                        // The anchor itself is left out of Events, so each event stands for
                        // another notification, given as a resource key and its date.
                        result.Events = history.Where(x => x.Id != notification.Id).Select(x => new Tuple<String, DateTime>("NotificationCenter_Text_" + x.Type.StoredName(), x.CreationDate)).ToList();
                    }

                    // With a trigger, the title and link come from the objects the trigger
                    // carries. Without one, the targets are reloaded through the DAO.
                    if (triggerData == null)
                    {
                        // result is passed by ref so that overload can set it to null, for example
                        // for a group-collect notification whose group no longer exists. This
                        // method then returns null.
                        SpecializeNotification(transaction, user, notification, ref result);
                    }
                    else
                    {
                        SpecializeNotification(result, triggerData, user);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Marks as read.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="ids">The ids.</param>
        /// <returns></returns>
        public IList<int> MarkAsRead(DaoTransaction transaction, UserPoco user, params int[] ids)
        {
            // Removes the user's links to each id together with the links grouped with it on
            // screen, and returns the notification ids removed.
            IList<int> result = new List<int>();
            DaoUserNotification daoUserNotification = daoFactory.CreateDaoUserNotification(transaction);
            try
            {
                foreach (int id in ids)
                {
                    // An id the user has no link for is added to the result unchanged, so the
                    // caller treats it as already removed.
                    UserNotificationPoco userNotification = daoUserNotification.Get(user, id);
                    if (userNotification != null)
                    {
                        NotificationPoco notification = userNotification.Notification;

                        int threshold;
                        // The threshold is read for each id from DaoManagerConfiguration. If it is
                        // missing or unparsable, the threshold is 0.
                        int.TryParse(DaoManagerConfiguration.GetConfig("notification_mix_threshold"), out threshold);

                        IList<UserNotificationPoco> notifsToDelete = null;

                        // The deletion set follows the display grouping. A recipe notification
                        // removes all of the user's links for that recipe. A group-collect
                        // notification removes its group only when the group count is above the
                        // threshold.
                        if (notification.RecipeId != 0)
                        {
                            notifsToDelete = daoUserNotification.GetByRecipe(user, notification.RecipeId);
                        }
                        else if (notification.Type == TriggerType.deviceCollect_InGroup)
                        {
                            notifsToDelete = daoUserNotification.GetByTargetGroupForUser(user, notification.TargetGroup);
                            // When the group is at or below the threshold, the list is cleared so
                            // that the general rule below applies instead.
                            if (notifsToDelete.Count <= threshold)
                            {
                                notifsToDelete = null;
                            }
                        }

                        if (notifsToDelete == null)
                        {
                            // With a threshold of 3, five identical notifications are removed
                            // together. With only two, every link the user holds on the same
                            // target is removed instead.
                            notifsToDelete = daoUserNotification.GetBySameNotifications(user, notification);
                            if (notifsToDelete.Count <= threshold)
                            {
                                notifsToDelete = daoUserNotification.GetByTarget(user, notification.TargetType, notification.TargetId);
                            }
                        }

                        foreach (UserNotificationPoco deletedNotification in notifsToDelete)
                        {
                            daoUserNotification.Delete(deletedNotification);
                            // The id returned is the notification id of each deleted link, which
                            // can differ from the ids passed in.
                            result.Add(deletedNotification.Notification.Id);
                        }
                    }
                    else
                    {
                        result.Add(id);
                    }
                }
            }
            catch (Exception) { }

            // Any exception stops the loop, and the ids collected up to that point are still
            // returned.
            return result;
        }

        /// <summary>
        /// Determines whether [is user in scope] [the specified trigger data].
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        private bool IsInScope(DaoTransaction transaction, ITriggerData triggerData, UserPoco user)
        {
            var result = false;

            // Superadmins are in scope for every trigger type. For everyone else the trigger type
            // decides, and any type without a case stays out of scope.
            if (!ManagerCommon.IsSuperAdmin(user))
            {
                var daoGroupManual = daoFactory.CreateDaoGroupManual(transaction);

                switch (triggerData.TriggerType)
                {
                    case TriggerType.ErrorWhileEnrolling:
                    case TriggerType.InstallationAgentDiscoverNew:
                        // Enrollment errors and newly discovered agents are in scope for every
                        // user.
                        result = true;
                        break;
                    // Agent
                    case TriggerType.deviceCollect_InGroup:
                    case TriggerType.deviceCollect_Detect:
                    case TriggerType.deviceCollect_Retrieve:
                    case TriggerType.EnrollFailed:
                        {
                            // The type tests run in order, so a trigger that implements both agent
                            // interfaces is scoped as a single agent.
                            if (triggerData is IAgentTriggerData)
                            {
                                var agentTrigger = triggerData as IAgentTriggerData;
                                result = ScopeUtils.IsAgentInScope(agentTrigger.Agent, user, daoGroupManual);
                            }
                            else if (triggerData is AgentInGroupTriggerData)
                            {
                                var multipleAgentTriggerData = triggerData as AgentInGroupTriggerData;
                                // A missing target group is passed as -1 and is checked like any
                                // other group id.
                                result = ScopeUtils.IsGroupInScope(multipleAgentTriggerData.TargetGroup != null ? multipleAgentTriggerData.TargetGroup.Id : -1, user, daoGroupManual);
                            }
                            else if (triggerData is IMultipleAgentTriggerData)
                            {
                                var multipleAgentTriggerData = triggerData as IMultipleAgentTriggerData;
                                // A multi-agent trigger is in scope when the group of at least one
                                // of its agents is in the user's scope.
                                result = ScopeUtils.AtLeastOneGroupIsInUserScope(multipleAgentTriggerData.AgentsList.Select(x => x.Group), user, daoGroupManual);
                            }
                        }
                        break;
                    // Task
                    case TriggerType.deviceCollect_TaskResult:
                    case TriggerType.deviceCollect_TaskDownload:
                    case TriggerType.deviceCollect_TaskResultPending:
                    case TriggerType.deviceCollect_TaskModification:
                    case TriggerType.deviceCollect_TaskUpdate:
                    case TriggerType.deviceCollect_SoftwaresInstall:
                    case TriggerType.deviceCollect_SoftwaresUninstall:
                    case TriggerType.deviceCollect_LabelModification:
                    case TriggerType.deviceCollect_GroupModification:
                        {
                            if (triggerData is ITaskTriggerData)
                            {
                                var taskTriggerData = triggerData as ITaskTriggerData;
                                // Task triggers are scoped through the agents the task manager
                                // reports for the task, using the same at-least-one-group rule.
                                result = ScopeUtils.AtLeastOneGroupIsInUserScope(daoFactory.CreateDaoTaskManager(transaction).GetAgents(taskTriggerData.Task).Select(x => x.Group), user, daoGroupManual);
                            }
                        }
                        break;
                    // Recipe
                    case TriggerType.automaticRecipe:
                    case TriggerType.automaticRecipeStarted:
                        {
                            if (triggerData is IRecipeTriggerData)
                            {
                                var recipeTriggerData = triggerData as IRecipeTriggerData;
                                var daoRecipe = daoFactory.CreateDaoRecipe(transaction);

                                if (recipeTriggerData.Recipe != null)
                                {
                                    // A recipe trigger without a recipe leaves the result false.
                                    result = ScopeUtils.IsScenarioInScope(recipeTriggerData.Recipe.Id, user, daoRecipe);
                                }
                            }
                        }
                        break;
                    // MonitoringRule
                    case TriggerType.monitoringRuleMonitor:
                    case TriggerType.monitoringRuleAction:
                        {
                            if (triggerData is IMonitoringRuleTriggerData)
                            {
                                var monitoringRuleTriggerData = triggerData as IMonitoringRuleTriggerData;
                                var daoMonitoringRule = daoFactory.CreateDaoMonitoringRule(transaction);

                                if (monitoringRuleTriggerData != null && monitoringRuleTriggerData.MonitoringRule != null)
                                {
                                    result = ScopeUtils.IsMonitoringRuleInUserScope(monitoringRuleTriggerData.MonitoringRule.Id, user, daoMonitoringRule);
                                }
                            }
                        }
                        break;
                    // Incident
                    case TriggerType.monitoringIncidentOpen:
                    case TriggerType.monitoringIncidentClose:
                        {
                            if (triggerData is IIncidentTriggerData)
                            {
                                var incidentTriggerData = triggerData as IIncidentTriggerData;
                                var daoRecipe = daoFactory.CreateDaoGroupManual(transaction);

                                if (incidentTriggerData != null && incidentTriggerData.Incident != null && incidentTriggerData.Incident.MonitoringRule != null)
                                {
                                    // The incident is scoped by its agent, and it is checked only
                                    // when both the incident and its monitoring rule are present.
                                    result = ScopeUtils.IsAgentInScope(incidentTriggerData.Incident.Agent, user, daoRecipe);
                                }
                            }
                        }
                        break;
                    case TriggerType.TaskTemplateCreated:
                    case TriggerType.TaskTemplateModified:
                        {
                            if (triggerData is ITemplateTriggerData)
                            {
                                var templateTriggerData = triggerData as ITemplateTriggerData;

                                // A template trigger without a template is out of scope.
                                if (templateTriggerData.Template == null) return false;

                                var daoTemplate = daoFactory.CreateDaoTemplate(transaction);
                                result = ScopeUtils.IsTaskTemplateInUserScope(templateTriggerData.Template.Id, user, daoTemplate);
                            }
                        }
                        break;
                    case TriggerType.FileAdded:
                        {
                            if (triggerData is IFileTriggerData)
                            {
                                var fileTriggerData = triggerData as IFileTriggerData;
                                var daoFile = daoFactory.CreateDaoFileManager(transaction);

                                // Only files that are FileManagerPoco instances are scoped. Any
                                // other file object makes the user out of scope.
                                if (fileTriggerData == null || !(fileTriggerData.File is FileManagerPoco)) return false;

                                result = ScopeUtils.IsFileInUserScope(fileTriggerData.File.Id, user, daoFile);
                            }
                        }
                        break;
                }
            }
            else if (ManagerCommon.IsSuperAdmin(user))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Gets the notification roles.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <returns></returns>
        private IList<string> GetNotificationRoles(NotificationPoco notification)
        {
            // Returns the role names whose holders receive the notification. Types without a case,
            // such as group-collect and task notifications, return an empty list, and the caller
            // then sends them to all users.
            IList<string> result = new List<string>();

            switch (notification.Type)
            {
                case TriggerType.deviceCollect_Detect:
                case TriggerType.deviceCollect_Retrieve:
                    result.Add("multiView_right");
                    break;
                case TriggerType.InstallationAgentDiscoverNew:
                    result.Add("discover_manage");
                    break;
                case TriggerType.ErrorWhileEnrolling:
                case TriggerType.EnrollFailed:
                    result.Add("enroller_manage");
                    break;
                case TriggerType.automaticRecipe:
                case TriggerType.automaticRecipeStarted:
                    // Users holding either role receive the notification, and the caller lists
                    // each user once.
                    result.Add("AP_right_view");
                    result.Add("AP_right_manage");
                    break;
                case TriggerType.FileAdded:
                    result.Add("resources_right");
                    break;
                case TriggerType.monitoringIncidentOpen:
                case TriggerType.monitoringIncidentClose:
                case TriggerType.monitoringRuleMonitor:
                case TriggerType.monitoringRuleAction:
                    result.Add("monitoring_right_use");
                    result.Add("monitoring_right_manage");
                    break;
                case TriggerType.TaskTemplateCreated:
                case TriggerType.TaskTemplateModified:
                    result.Add("template_right_all");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Creates the notifications from trigger.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationsFromTrigger(DaoTransaction transaction, ITriggerData triggerData)
        {
            // Starts empty, so trigger types without a case produce no notifications while recipe
            // bookkeeping below still runs.
            IList<NotificationPoco> notifications = new List<NotificationPoco>();

            switch (triggerData.TriggerType)
            {
                case TriggerType.deviceCollect_InGroup:
                case TriggerType.deviceCollect_Detect:
                case TriggerType.deviceCollect_Retrieve:
                case TriggerType.ErrorWhileEnrolling:
                case TriggerType.InstallationAgentDiscoverNew:
                case TriggerType.EnrollFailed:
                    {
                        // A trigger that is neither a single-agent nor a multi-agent trigger
                        // leaves the list empty.
                        if (triggerData is IAgentTriggerData)
                        {
                            notifications = CreateNotificationAgent(triggerData as IAgentTriggerData);
                        }
                        else if (triggerData is IMultipleAgentTriggerData)
                        {
                            notifications = CreateNotificationAgent(triggerData as IMultipleAgentTriggerData);
                        }
                    }
                    break;

                case TriggerType.monitoringIncidentOpen:
                case TriggerType.monitoringIncidentClose:
                    notifications = CreateNotificationIncident(triggerData as IIncidentTriggerData);
                    break;

                case TriggerType.TaskTemplateCreated:
                case TriggerType.TaskTemplateModified:
                    notifications = CreateNotificationTemplate(triggerData as ITemplateTriggerData);
                    break;

                case TriggerType.monitoringRuleMonitor:
                case TriggerType.monitoringRuleAction:
                    notifications = CreateNotificationMonitoringRule(triggerData as IMonitoringRuleTriggerData);
                    break;

                case TriggerType.automaticRecipe:
                case TriggerType.automaticRecipeStarted:
                    notifications = CreateNotificationAutomaticPolicy(triggerData as IRecipeTriggerData);
                    break;

                case TriggerType.FileAdded:
                    notifications = CreateNotificationFile(triggerData as IFileTriggerData);
                    break;

                case TriggerType.deviceCollect_TaskResult:
                case TriggerType.deviceCollect_TaskDownload:
                case TriggerType.deviceCollect_TaskResultPending:
                case TriggerType.deviceCollect_TaskModification:
                case TriggerType.deviceCollect_TaskUpdate:
                case TriggerType.deviceCollect_SoftwaresInstall:
                case TriggerType.deviceCollect_SoftwaresUninstall:
                case TriggerType.deviceCollect_LabelModification:
                case TriggerType.deviceCollect_GroupModification:
                    notifications = CreateNotificationTask(transaction, triggerData as ITaskTriggerData);
                    break;
            }

            // Any trigger with a recipe id counts as one recipe run: the last run date is set to
            // UTC now and TotalRunCount goes up by one, even when no notification was built.
            if (triggerData.RecipeId != 0)
            {
                var daoRecipe = daoFactory.CreateDaoRecipe(transaction);
                RecipePoco recipe = daoRecipe.Get(triggerData.RecipeId);
                if (recipe != null)
                {
                    recipe.LastRunningDate = DateTime.UtcNow;
                    recipe.TotalRunCount++;
                    daoRecipe.Update(recipe);
                    // A hidden recipe hides all of its notifications. They are still saved, but
                    // the caller links no users to them.
                    if (recipe.Hidden && notifications != null)
                    {
                        foreach (var notification in notifications.Where(x => !x.Hidden))
                        {
                            notification.Hidden = true;
                        }
                    }
                }
            }

            return notifications;
        }

        /// <summary>
        /// Creates the notification task.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationTask(DaoTransaction transaction, ITaskTriggerData triggerData)
        {
            IList<NotificationPoco> result = null;

            if (triggerData.Task != null)
            {
                var daoNotification = daoFactory.CreateDaoNotification(transaction);

                // Command types listed here do not count toward visibility.
                IList<Type> hiddenCommandsTypes = new List<Type>();
                hiddenCommandsTypes.Add(typeof(UnlistmentCommand));

                // The notification is hidden when no command outside the list remains. A task made
                // only of UnlistmentCommand, or with no commands at all, is hidden, while one with
                // an unlisted command next to it stays visible.
                var shouldSetThisNotifToHidden = triggerData.Task.GetBinaryCommands().Count(x => !hiddenCommandsTypes.Contains(x.GetType())) == 0;

                var notification = new NotificationPoco
                {
                    Type = triggerData.TriggerType,
                    TargetType = TargetType.Task,
                    TargetId = triggerData.Task.Id,
                    CreationDate = DateTime.UtcNow,
                    Hidden = triggerData.Hidden || shouldSetThisNotifToHidden || triggerData.Task.Hidden,
                    RecipeId = triggerData.RecipeId
                };

                if (triggerData is TaskPublishedTriggerData)
                {
                    var publishedTriggerData = triggerData as TaskPublishedTriggerData;

                    // Publish triggers carry their publisher directly.
                    notification.PublisherType = publishedTriggerData.PublisherType;
                    notification.PublisherId = publishedTriggerData.PublisherId;

                    // Remove notification from Last API which are created by Miletia User.
                    if (notification.PublisherType == PublisherType.Miletia)
                    {
                        // Publish triggers with this publisher type produce no notification, and
                        // this also affects later updates, since those copy the publisher from the
                        // stored publish notification.
                        notification = null;
                    }
                }
                else
                {
                    // Other task triggers take their publisher from the notification stored when
                    // the task was published. Without one, no notification is created for the
                    // task.
                    var notifTaskPublished = daoNotification.GetNotificationTaskPublished(triggerData.Task.Id);

                    if (notifTaskPublished != null)
                    {
                        notification.PublisherType = notifTaskPublished.PublisherType;
                        notification.PublisherId = notifTaskPublished.PublisherId;
                    }
                    else
                    {
                        notification = null;
                    }

                }

                if (notification != null)
                {
                    // Returns null when the task is missing or no publisher could be resolved, and
                    // the caller handles that as no notifications.
                    result = new List<NotificationPoco> { notification };
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the notification file.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationFile(IFileTriggerData triggerData)
        {
            // Returns one notification for the file, or null when the trigger has no file. Hidden
            // flag and recipe id are copied from the trigger.
            IList<NotificationPoco> result = null;

            if (triggerData.File != null)
            {
                var notification = new NotificationPoco
                {
                    Type = triggerData.TriggerType,
                    TargetType = TargetType.FileManager,
                    TargetId = triggerData.File.Id,
                    CreationDate = DateTime.UtcNow,
                    Hidden = triggerData.Hidden,
                    RecipeId = triggerData.RecipeId
                };

                result = new List<NotificationPoco> { notification };
            }

            return result;
        }

        /// <summary>
        /// Creates the notification automatic policy.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationAutomaticPolicy(IRecipeTriggerData triggerData)
        {
            // Returns one recipe-targeted notification, or null when the trigger carries no
            // recipe.
            IList<NotificationPoco> result = null;

            if (triggerData.Recipe != null)
            {
                var notification = new NotificationPoco
                                       {
                                           Type = triggerData.TriggerType,
                                           TargetType = TargetType.Recipe,
                                           TargetId = triggerData.Recipe.Id,
                                           CreationDate = DateTime.UtcNow,
                                           Hidden = triggerData.Hidden,
                                           RecipeId = triggerData.RecipeId
                                       };

                result = new List<NotificationPoco> { notification };
            }

            return result;
        }

        /// <summary>
        /// Creates the notification monitoring rule.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationMonitoringRule(IMonitoringRuleTriggerData triggerData)
        {
            // Returns one notification for the monitoring rule, or null when the rule is missing.
            IList<NotificationPoco> result = null;

            if (triggerData.MonitoringRule != null)
            {
                var notification = new NotificationPoco
                                       {
                                           Type = triggerData.TriggerType,
                                           TargetType = TargetType.MonitoringRule,
                                           TargetId = triggerData.MonitoringRule.Id,
                                           CreationDate = DateTime.UtcNow,
                                           Hidden = triggerData.Hidden,
                                           RecipeId = triggerData.RecipeId
                                       };

                result = new List<NotificationPoco> { notification };
            }

            return result;
        }

        /// <summary>
        /// Creates the notification agent.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationAgent(IMultipleAgentTriggerData triggerData)
        {
            IList<NotificationPoco> result = null;

            // Builds one notification per agent. A null agent list gives null, and an empty one
            // gives an empty list.
            if (triggerData.AgentsList != null)
            {
                var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;

                result = new List<NotificationPoco>();

                foreach (var agent in triggerData.AgentsList)
                {
                    var notification = new NotificationPoco
                                           {
                                               Type = triggerData.TriggerType,
                                               TargetType = TargetType.Agent,
                                               TargetId = agent.Id,
                                               CreationDate = DateTime.UtcNow,
                                               Hidden = triggerData.Hidden,
                                               RecipeId = triggerData.RecipeId,
                                               TargetGroup = agentInGroupTriggerData != null && agentInGroupTriggerData.TargetGroup != null ? agentInGroupTriggerData.TargetGroup.Id : 0
                                           };

                    result.Add(notification);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the notification agent.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationAgent(IAgentTriggerData triggerData)
        {
            // Returns one agent notification, or null when the trigger has no agent.
            IList<NotificationPoco> result = null;

            if (triggerData.Agent != null)
            {
                var notification = new NotificationPoco
                                       {
                                           Type = triggerData.TriggerType,
                                           TargetType = TargetType.Agent,
                                           TargetId = triggerData.Agent.Id,
                                           CreationDate = DateTime.UtcNow,
                                           Hidden = triggerData.Hidden,
                                           RecipeId = triggerData.RecipeId
                                       };

                result = new List<NotificationPoco> { notification };
            }

            return result;
        }

        /// <summary>
        /// Creates the notification template.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationTemplate(ITemplateTriggerData triggerData)
        {
            // Returns one template notification, or null when the template is missing.
            IList<NotificationPoco> result = null;

            if (triggerData.Template != null)
            {
                var notification = new NotificationPoco
                                       {
                                           Type = triggerData.TriggerType,
                                           TargetType = TargetType.TaskTemplate,
                                           TargetId = triggerData.Template.Id,
                                           CreationDate = DateTime.UtcNow,
                                           Hidden = triggerData.Hidden,
                                           RecipeId = triggerData.RecipeId

                                       };

                result = new List<NotificationPoco> { notification };

            }
            return result;
        }

        /// <summary>
        /// Creates the notification incident.
        /// </summary>
        /// <param name="triggerData">The trigger data.</param>
        /// <returns></returns>
        private IList<NotificationPoco> CreateNotificationIncident(IIncidentTriggerData triggerData)
        {
            // Returns one incident notification, or null when the incident is missing.
            IList<NotificationPoco> result = null;

            if (triggerData.Incident != null)
            {
                var notification = new NotificationPoco
                                       {
                                           Type = triggerData.TriggerType,
                                           TargetType = TargetType.IncidentManagement,
                                           TargetId = triggerData.Incident.Id,
                                           CreationDate = DateTime.UtcNow,
                                           Hidden = triggerData.Hidden,
                                           RecipeId = triggerData.RecipeId
                                       };

                result = new List<NotificationPoco> { notification };
            }

            return result;
        }

        /// <summary>
        /// Specializes the publisher.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="publisherType">Type of the publisher.</param>
        /// <param name="publisherId">The publisher id.</param>
        private void SpecializePublisher(DaoTransaction transaction, UserPoco user, Notification notification, PublisherType publisherType, int publisherId)
        {
            // Only task notifications get publisher details. Other target types are left
            // unchanged.
            if (notification.TargetType == TargetType.Task)
            {
                switch (publisherType)
                {
                    case PublisherType.Recipe:
                        {
                            var recipe = daoFactory.CreateDaoRecipe(transaction).Get(publisherId);
                            if (recipe != null)
                            {
                                // The publisher label is the localized name of the recipe's
                                // trigger type, found with a key built from the type's stored
                                // name.
                                var type = (TriggerType)recipe.TriggerSetting.TypeTrigActSetting;
                                notification.Publisher = Localization.Instance["AutoPolicies_Trigger_" + type.StoredName()];
                                // The edit link is added only for a visible recipe when IsGranted
                                // returns exactly 1. Other return values leave the label without a
                                // link.
                                if (!recipe.Hidden && ManagerCommon.IsGranted(user, recipe, true) == 1)
                                {
                                    notification.PublisherLink = string.Format("/#/AutomaticPolicies/EditPolicy?policyId={0}", publisherId);
                                }
                            }
                        }
                        break;
                    case PublisherType.MonitoringRule:
                        {
                            var monitoringRule = daoFactory.CreateDaoMonitoringRule(transaction).Get(publisherId);
                            // Name and link are both set only when the rule exists and IsGranted
                            // returns 1, so a user without that grant sees no publisher.
                            if (monitoringRule != null && ManagerCommon.IsGranted(user, monitoringRule, true) == 1)
                            {
                                notification.Publisher = monitoringRule.Name;
                                notification.PublisherLink = string.Format("/#/Monitoring/EditMonitoringRules?ruleId={0}", publisherId);
                            }
                        }
                        break;
                    case PublisherType.Recurrent:
                        {
                            var config = daoFactory.CreateDaoConfigurationTaskRecurrent(transaction).Get(publisherId);
                            if (config != null)
                            {
                                // Recurrent publishers get a fixed localized label once their
                                // configuration record is found.
                                notification.Publisher = Localization.Instance["Recurrent_TaskEngine"];
                            }
                        }
                        break;
                    case PublisherType.User:
                        {
                            var userPublisher = daoFactory.CreateDaoUser(transaction).Get(publisherId);
                            if (userPublisher != null)
                            {
                                // User publishers are shown as first and last name joined by a
                                // space.
                                notification.Publisher = string.Format("{0} {1}", userPublisher.Firstname, userPublisher.Lastname);
                            }
                        }
                        break;
                
                    case PublisherType.Miletia:
                        notification.Publisher = Localization.Instance["Common_DeviceManager"];
                        break;
                    default:
                        notification = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Specializes the automatic policy notification.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="poco">The poco.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="count">The count.</param>
        private void SpecializeAutomaticPolicyNotification(DaoTransaction transaction, UserPoco user, NotificationPoco poco, Notification notification, int count)
        {
            // The recipe is looked up by the notification's RecipeId. Only the link depends on it,
            // and the title is set even when the recipe is missing.
            var recipe = daoFactory.CreateDaoRecipe(transaction).Get(poco.RecipeId);
            // The title carries the executed key, the trigger-type key and the filtered sibling
            // count passed in.
            notification.Title = new object[] { "NotificationCenter_Title_AutomaticPolicyExecuted", "AutoPolicies_Trigger_" + poco.Type.StoredName(), count };
            if (recipe != null && ManagerCommon.IsGranted(user, recipe, true) == 1)
            {
                notification.ViewDetailsLink = string.Format("/#/AutomaticPolicies/EditPolicy?policyId={0}", poco.RecipeId);
            }
        }

        /// <summary>
        /// Specializes the notification.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="triggerData">The trigger data.</param>
        /// <param name="user">The user.</param>
        private void SpecializeNotification(Notification notification, ITriggerData triggerData, UserPoco user)
        {
            // The type tests run in order and the first match wins. A trigger of none of these
            // types leaves the notification as it was built.
            if (triggerData is IAgentTriggerData)
            {
                var agentTriggerData = triggerData as IAgentTriggerData;

                // Discovery and enroll-failure notifications get a title but no device link.
                if (agentTriggerData.TriggerType != TriggerType.InstallationAgentDiscoverNew && agentTriggerData.TriggerType != TriggerType.EnrollFailed)
                {
                    notification.ViewDetailsLink = string.Format("/Device/{0}#/Monitor/SystemInformations", agentTriggerData.Agent.AgentIdentifier);
                }
                notification.Title = new object[] { "NotificationCenter_Title_" + agentTriggerData.TriggerType.StoredName(), agentTriggerData.Agent.MachineName };
            }
            else if (triggerData is AgentInGroupTriggerData)
            {
                var agentInGroupTriggerData = triggerData as AgentInGroupTriggerData;
                // The agent is matched by the notification's TargetId, because one group trigger
                // gives one notification per agent. SingleOrDefault throws if two agents in the
                // list share that id.
                var agent = agentInGroupTriggerData.AgentsList.SingleOrDefault(x => x.Id == notification.TargetId);

                if (agent != null)
                {
                    notification.ViewDetailsLink = string.Format("/Device/{0}#/Monitor/SystemInformations", agent.AgentIdentifier);
                    notification.Title = new object[] { "NotificationCenter_Title_" + agentInGroupTriggerData.TriggerType.StoredName(), agent.MachineName, agentInGroupTriggerData.TargetGroup.Name };
                }
            }
            else if (triggerData is ITemplateTriggerData)
            {
                var templateTriggerData = triggerData as ITemplateTriggerData;
                notification.Title = new object[] { "NotificationCenter_Title_" + templateTriggerData.TriggerType.StoredName(), templateTriggerData.Template.Name };
                notification.ViewDetailsLink = string.Format("#/Library/TaskTemplates/?id={0}", templateTriggerData.Template.Id);
            }
            else if (triggerData is IMonitoringRuleTriggerData)
            {
                var monitoringRuleTriggerData = triggerData as IMonitoringRuleTriggerData;
                notification.Title = new object[] { "NotificationCenter_Title_" + monitoringRuleTriggerData.TriggerType.StoredName(), monitoringRuleTriggerData.MonitoringRule.Name };
                // The title is always set, and the edit link only when IsGranted returns 1.
                if (ManagerCommon.IsGranted(user, monitoringRuleTriggerData.MonitoringRule, true) == 1)
                {
                    notification.ViewDetailsLink = string.Format("/#/Monitoring/EditMonitoringRules?ruleId={0}", monitoringRuleTriggerData.MonitoringRule.Id);
                }
            }
            else if (triggerData is IIncidentTriggerData)
            {
                var incidentTriggerData = triggerData as IIncidentTriggerData;

                // To consider launching and closing dates within the same day
                var endDate = incidentTriggerData.Incident.EndDate;
                if (endDate != DateTime.MinValue)
                {
                    if (endDate.Millisecond > 0)
                        endDate.AddMilliseconds(1);
                }

                // The incident link is built from the incident id only.
                var param = string.Format("incidentId={0}", incidentTriggerData.Incident.Id);

                notification.ViewDetailsLink = string.Format("/#/Monitoring/IncidentManagement/?{0}", param);
                notification.Title = new object[] { "NotificationCenter_Title_" + incidentTriggerData.TriggerType.StoredName(), incidentTriggerData.Incident.Agent.MachineName, incidentTriggerData.Incident.MonitoringRule.Name };
            }
            else if (triggerData is IRecipeTriggerData)
            {
                var recipeTriggerData = triggerData as IRecipeTriggerData;
                // The second title part is a key built from the recipe's own trigger setting, not
                // from this trigger's type.
                notification.Title = new object[] { "NotificationCenter_Title_" + recipeTriggerData.TriggerType.StoredName(), "AutoPolicies_Trigger_" + ((TriggerType)recipeTriggerData.Recipe.TriggerSetting.TypeTrigActSetting).StoredName() };
                if (ManagerCommon.IsGranted(user, recipeTriggerData.Recipe, true) == 1)
                {
                    notification.ViewDetailsLink = string.Format("/#/AutomaticPolicies/EditPolicy?policyId={0}", recipeTriggerData.Recipe.Id);
                }
            }
            else if (triggerData is IFileTriggerData)
            {
                var fileTriggerData = triggerData as IFileTriggerData;
                // File notifications get a title with the file name and no link.
                notification.Title = new object[] { "NotificationCenter_Title_" + fileTriggerData.TriggerType.StoredName(), fileTriggerData.File.Filename };
            }
            else if (triggerData is ITaskTriggerData)
            {
                var taskTriggerData = triggerData as ITaskTriggerData;
                // Task notifications link to the task history by task id and show the task name in
                // the title.
                notification.ViewDetailsLink = string.Format("/#/History/Tasks/?id={0}", taskTriggerData.Task.Id);
                notification.Title = new object[] { "NotificationCenter_Title_" + taskTriggerData.TriggerType.StoredName(), taskTriggerData.Task.Name };
            }
        }

        /// <summary>
        /// Specializes the notification.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="user">The user.</param>
        /// <param name="poco">The poco.</param>
        /// <param name="notification">The notification.</param>
        private void SpecializeNotification(DaoTransaction transaction, UserPoco user, NotificationPoco poco, ref Notification notification)
        {
            // System information report notifications get only a generic title and skip all
            // lookups.
            if (poco.TargetType == TargetType.SystInfoReport)
            {
                notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName() };
                return;
            }

            // Each case reloads its target through the DAO. When the target is missing, the
            // generic title set by CreateNotificationWithHistory stays and no link is added.
            switch (poco.Type)
            {
                case TriggerType.deviceCollect_Detect:
                case TriggerType.deviceCollect_Retrieve:
                case TriggerType.ErrorWhileEnrolling:
                case TriggerType.InstallationAgentDiscoverNew:
                case TriggerType.EnrollFailed:
                    {
                        var targetAgent = daoFactory.CreateDaoAgent(transaction).Get(poco.TargetId);
                        if (targetAgent != null)
                        {
                            notification.ViewDetailsLink = string.Format("/Device/{0}#/Monitor/SystemInformations", targetAgent.AgentIdentifier);
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), targetAgent.MachineName };
                        }
                    }
                    break;
                case TriggerType.deviceCollect_InGroup:
                    {
                        var daoAgent = daoFactory.CreateDaoAgent(transaction);
                        var daoGroupManual = daoFactory.CreateDaoGroupManual(transaction);

                        var targetAgent = daoAgent.Get(poco.TargetId);
                        var targetGroup = daoGroupManual.Get(poco.TargetGroup);

                        if (targetAgent != null)
                        {
                            notification.ViewDetailsLink = string.Format("/Device/{0}#/Monitor/SystemInformations", targetAgent.AgentIdentifier);

                            // An agent whose group has been deleted makes the whole notification
                            // null through the ref parameter. When the agent itself is missing,
                            // the notification is left unchanged.
                            if (targetGroup != null)
                            {
                                notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), targetAgent.MachineName, targetGroup.Name };
                            }
                            else
                            {
                                notification = null;
                            }
                        }
                    }
                    break;
                case TriggerType.TaskTemplateCreated:
                case TriggerType.TaskTemplateModified:
                    {
                        var targetTemplate = daoFactory.CreateDaoTemplate(transaction).Get(poco.TargetId);
                        if (targetTemplate != null)
                        {
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), targetTemplate.Name };
                            notification.ViewDetailsLink = string.Format("#/Library/TaskTemplates/?id={0}", targetTemplate.Id);
                        }

                    }
                    break;
                case TriggerType.monitoringRuleMonitor:
                case TriggerType.monitoringRuleAction:
                    {
                        MonitoringRulePoco targetMonitoringRule = daoFactory.CreateDaoMonitoringRule(transaction).Get(poco.TargetId);
                        if (targetMonitoringRule != null)
                        {
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), targetMonitoringRule.Name };
                            // The title is set for any existing rule, and the edit link only when
                            // IsGranted returns 1.
                            if (ManagerCommon.IsGranted(user, targetMonitoringRule, true) == 1)
                            {
                                notification.ViewDetailsLink = string.Format("/#/Monitoring/EditMonitoringRules?ruleId={0}", targetMonitoringRule.Id);
                            }
                        }
                    }
                    break;
                case TriggerType.monitoringIncidentClose:
                case TriggerType.monitoringIncidentOpen:
                    {
                        var incident = daoFactory.CreateDaoIncidentManagement(transaction).Get(poco.TargetId);
                        if (incident != null)
                        {
                            var param = string.Format("incidentId={0}", incident.Id);

                            notification.ViewDetailsLink = string.Format("/#/Monitoring/IncidentManagement/?{0}", param);
                            // The incident title uses the machine name of the incident's agent and
                            // the name of its monitoring rule.
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), incident.Agent.MachineName, incident.MonitoringRule.Name };
                        }
                    }
                    break;
                case TriggerType.automaticRecipe:
                case TriggerType.automaticRecipeStarted:
                    {
                        RecipePoco recipe = daoFactory.CreateDaoRecipe(transaction).Get(poco.TargetId);
                        if (recipe != null)
                        {
                            var type = (TriggerType)recipe.TriggerSetting.TypeTrigActSetting;
                            // Like the trigger-based overload, the second title part comes from
                            // the recipe's own trigger setting.
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), "AutoPolicies_Trigger_" + type.StoredName() };
                            if (ManagerCommon.IsGranted(user, recipe, true) == 1)
                            {
                                notification.ViewDetailsLink = string.Format("/#/AutomaticPolicies/EditPolicy?policyId={0}", recipe.Id);
                            }
                        }
                    }
                    break;
                case TriggerType.FileAdded:
                    {
                        var fileTargeted = daoFactory.CreateDaoFileBase(transaction).Get(poco.TargetId);
                        if (fileTargeted != null)
                        {
                            // File notifications get the file name in the title and no link.
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), fileTargeted.Filename };
                        }
                    }
                    break;
                case TriggerType.deviceCollect_TaskResult:
                case TriggerType.deviceCollect_TaskDownload:
                case TriggerType.deviceCollect_TaskResultPending:
                case TriggerType.deviceCollect_TaskModification:
                case TriggerType.deviceCollect_TaskUpdate:
                case TriggerType.deviceCollect_SoftwaresInstall:
                case TriggerType.deviceCollect_SoftwaresUninstall:
                case TriggerType.deviceCollect_LabelModification:
                case TriggerType.deviceCollect_GroupModification:
                    {
                        var task = daoFactory.CreateDaoTask(transaction).Get(poco.TargetId);
                        if (task != null)
                        {
                            // Task notifications link to the task history by task id and show the
                            // task name.
                            notification.ViewDetailsLink = string.Format("/#/History/Tasks/?id={0}", task.Id);
                            notification.Title = new object[] { "NotificationCenter_Title_" + poco.Type.StoredName(), task.Name };
                        }
                    }
                    break;
            }
        }
    }
}
