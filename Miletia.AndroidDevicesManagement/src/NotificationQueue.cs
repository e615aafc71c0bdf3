/*
 * Stores incoming Pub/Sub messages in a database table and processes them one at a time on a
 * single background thread. AddToQueue saves a message in the caller's transaction and requests a
 * dequeue once that transaction commits; StartDequeue then starts the worker thread unless one is
 * already running. The worker reads the next row and decodes its type from the attributes and its
 * data from base64 JSON. It dispatches the result to the engine and deletes the row, or flags the
 * row Skip with the error when processing fails. Two flags and the thread field, all guarded by
 * one lock, let a request arriving as the worker finds the queue empty trigger another pass.
 */
namespace Miletia.AndroidDevicesManagement;

using System;
using System.Threading;
using Dao;
using Dao.Pocos;
using Dao.Repository;
using gapi.models;
using gapi.models.devices;
using gapi.models.enterprises;
using gapi.models.operations;
using gapi.models.pubsub;
using NHibernate;
using Newtonsoft.Json;
using Miletia.Common.Logging;
using Miletia.Common.ThreadUtils;
using Miletia.Dao;

public class NotificationQueue
{
    /// <summary>
    /// Single instance; later InitializeQueue calls return it and their configuration is unused.
    /// </summary>
    private static NotificationQueue? _instance;

    private ThreadX? _queueThread;

    private readonly object _dequeueLock = new object();
    /// <summary>
    /// Set by each StartDequeue call and cleared at the top of each worker iteration; the worker
    /// exits only when it is still false after an empty read.
    /// </summary>
    private bool _dequeueRequested;
    /// <summary>
    /// True from the moment a worker is started until that worker decides to exit; both flags are
    /// read and written only under _dequeueLock.
    /// </summary>
    private bool _dequeueRunning;

    private readonly ILogger _logger;

    private readonly AndroidEngine _androidEngine;
    private readonly DaoAndroidFactory _daoAndroidFactory;

    /// <summary>
    /// On first call, creates the queue, which may reset skipped rows and always starts a first
    /// dequeue pass.
    /// </summary>
    internal static NotificationQueue InitializeQueue(NotificationQueueConfiguration config)
    {
        return LazyInitializer.EnsureInitialized(ref _instance, () =>
        {
            return new NotificationQueue(config);
        });
    }

    private NotificationQueue(NotificationQueueConfiguration config)
    {
        _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);

        _androidEngine = config.Engine;
        _daoAndroidFactory = config.DaoFactory;

        // With CleanOnStart, rows flagged Skip by earlier failures are made eligible again before
        // the first pass.
        if (config.CleanOnStart)
        {
            ResetQueue();
        }
        else
        {
            _logger.Info("Skip PUB/SUB notification queue cleaning");
        }

        // Starts a pass right away so rows already in the table are processed without waiting for
        // a new message.
        StartDequeue();
    }

    /// <summary>
    /// Saves the message in the caller's transaction and commits it; the dequeue is hooked to
    /// TransactionCommitted so it only runs after a successful commit.
    /// </summary>
    public void AddToQueue(DaoTransaction daoTransaction, string subscription, PubSubMessage message)
    {
        _logger.Info("Add PUB/SUB notification to queue");

        try
        {
            var dao = _daoAndroidFactory.CreateDaoAndroidPubSubNotification(daoTransaction);
            var notification = new AndroidPubSubNotificationPoco
            {
                CreationDate = DateTime.UtcNow,
                Subscription = subscription,
                RawMessage = message
            };

            dao.Save(notification);

            daoTransaction.TransactionCommitted += StartDequeue;
            // A failed commit and any other error reach the caller wrapped in
            // AndroidDevicesManagementException; this exception is itself caught and wrapped once
            // more.
            if (!daoTransaction.Commit())
            {
                throw new AndroidDevicesManagementException("Unable to commit PUB/SUB notification to queue");
            }
        }
        catch (Exception ex)
        {
            throw new AndroidDevicesManagementException("Unable to add PUB/SUB notification to queue", ex);
        }
    }

    /// <summary>
    /// Clears the Skip flag on every row that has it, in its own session and transaction, so failed
    /// notifications are retried.
    /// </summary>
    private void ResetQueue()
    {
        _logger.Info("Reset PUB/SUB notification queue");

        try
        {
            var daoTransaction = _daoAndroidFactory.CreateDaoTransaction();
            daoTransaction.OpenSession();

            // A single bulk SQL update, so no rows are loaded as entities.
            const string queryAsSql = $@"UPDATE [dbo].[wp_android_pubsub_notifications] SET [Skip] = 0 WHERE [Skip] = 1";
            var query = daoTransaction.Session.CreateSQLQuery(queryAsSql);
            var result = query.ExecuteUpdate();
            // The count of updated rows is logged only if the commit succeeds.
            daoTransaction.TransactionCommitted += () => _logger.Info($"{result} rows updated");

            daoTransaction.Commit();
        }
        catch (Exception ex)
        {
            throw new AndroidDevicesManagementException("Unable to reset PUB/SUB notification to queue", ex);
        }
    }

    /// <summary>
    /// Records a request and starts a new worker unless a live one is marked running. Because the
    /// check and the start both happen inside the lock, two callers cannot start two workers.
    /// </summary>
    private void StartDequeue()
    {
        lock (_dequeueLock)
        {
            _dequeueRequested = true;
            // A running worker will see _dequeueRequested and make another pass. The IsRunning
            // check keeps a flag left true by an ended thread from blocking a restart.
            if (_dequeueRunning && _queueThread != null && _queueThread.IsRunning)
            {
                return;
            }

            _dequeueRunning = true;
            _queueThread = ThreadManager.CreateThread(Dequeue, AndroidConstants.ANDROID_NOTIFICATION_QUEUE, true);
            _queueThread.Start();
        }
    }

    /// <summary>
    /// Worker loop: one session for the whole pass and one transaction per row, so each row is
    /// either deleted or flagged Skip.
    /// </summary>
    private void Dequeue()
    {
        _logger.Info("Starting to dequeue the PUB/SUB notifications");

        var daoTransaction = _daoAndroidFactory.CreateDaoTransaction();
        daoTransaction.OpenSession();

        var dao = _daoAndroidFactory.CreateDaoAndroidPubSubNotification(daoTransaction);

        while (true)
        {
            AndroidPubSubNotificationPoco? item = null;
            // The request is cleared before the read, so any StartDequeue call from this point on
            // forces at least one more read after an empty result.
            lock (_dequeueLock)
            {
                _dequeueRequested = false;
            }

            try
            {
                daoTransaction.Begin();
                item = dao.GetNextItem();

                // On an empty read, the flag is checked again under the lock. The worker loops if
                // a request arrived; otherwise it clears _dequeueRunning before leaving, so the
                // next StartDequeue starts a new thread.
                if (item == null)
                {
                    lock (_dequeueLock)
                    {
                        if (_dequeueRequested)
                        {
                            continue;
                        }

                        _dequeueRunning = false;
                    }

                    _logger.Info("No more item found to process, exit loop");
                    break;
                }

                // A row that cannot be decoded is deleted without processing; only the warning
                // logged during extraction remains.
                if (TryExtractNotificationData(item, out var notificationType, out var data))
                {
                    if (notificationType != null)
                    {
                        ProcessNotification(daoTransaction, notificationType.Value, data!);
                    }
                }

                // The delete shares the transaction with the processing and is committed in
                // finally.
                dao.Delete(item);
            }
            catch (Exception ex)
            {
                // A processing error keeps the row, flagged Skip with a text such as "Notification
                // type X is not yet supported (NotSupportedException)".
                if (item != null)
                {
                    _logger.Error($"Unable to process the PUB/SUB notification #{item.Id}", ex);

                    daoTransaction.Begin();

                    item.Error = $"{ex.Message} ({ex.GetType().Name})";
                    item.Skip = true;

                    dao.Update(item);
                }
                else
                {
                    // A failure before any row was read ends the pass and clears the running flag,
                    // so a later StartDequeue can start a fresh worker.
                    _logger.Error("Unable to read the next PUB/SUB notification", ex);
                    lock (_dequeueLock)
                    {
                        _dequeueRunning = false;
                    }

                    break;
                }
            }
            finally
            {
                // A commit happens only when a row was read; a failed commit is logged and the
                // loop goes on to the next row.
                if (item != null && !daoTransaction.Commit())
                {
                    _logger.Error($"Unable to commit PUB/SUB notification #{item.Id}");
                }
            }
        }

        // Reached only through a break, after _dequeueRunning has been cleared.
        daoTransaction.CloseSession();
    }

    /// <summary>
    /// Returns true only when both the type and the decoded data are available. Validation, JSON
    /// and base64 problems are logged as warnings instead of thrown.
    /// </summary>
    private bool TryExtractNotificationData(AndroidPubSubNotificationPoco item, out NotificationType? notificationType, out string? data)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));

        notificationType = null;
        data = null;

        try
        {
            var message = item.RawMessage;
            if (message == null) throw new AndroidDevicesManagementException("Unable to retrieve the raw message from database");
            if (message.Attributes == null && message.Data == null) throw new AndroidDevicesManagementException("Unable to retrieve the notification when both attributes and data are null");
            string? notificationTypeAsString;
            // The type comes from the "notificationType" attribute; a missing attribute map or a
            // blank value is rejected.
            if (message.Attributes == null || string.IsNullOrWhiteSpace(notificationTypeAsString = message.Attributes["notificationType"])) throw new AndroidDevicesManagementException("Unable to retrieve the notification type from attributes");
            if (message.Data == null) throw new AndroidDevicesManagementException("Unable to retrieve the data from the PUB/SUB notification");

            // Wrapping the attribute in quotes makes it a JSON string that Json.NET parses as a
            // NotificationType value; a name it cannot convert throws JsonSerializationException,
            // caught below.
            notificationType = JsonConvert.DeserializeObject<NotificationType>("\"" + notificationTypeAsString + "\"");

            // Data is base64-encoded UTF-8 text; invalid base64 throws FormatException.
            var bytes = Convert.FromBase64String(message.Data);
            data = System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (AndroidDevicesManagementException adex)
        {
            _logger.Warn("Invalid PUB/SUB notification: " + adex.Message);
        }
        catch (JsonSerializationException jsex)
        {
            _logger.Warn("Unable to deserialize the PUB/SUB notification type: " + jsex.Message);
        }
        catch (FormatException fex)
        {
            _logger.Warn("Unable to decode the PUB/SUB notification data: " + fex.Message);
        }

        // If base64 decoding fails after the type was parsed, notificationType is set but data is
        // null, so the result is still false.
        return notificationType != null && data != null;
    }

    /// <summary>
    /// Deserializes the JSON body into the type matching the notification and hands it to the
    /// engine. A null result becomes a JsonSerializationException, which Dequeue records on the
    /// row.
    /// </summary>
    private void ProcessNotification(DaoTransaction daoTransaction, NotificationType notificationType, string data)
    {
        switch (notificationType)
        {
            case NotificationType.Enrollment:
                {
                    var device = JsonConvert.DeserializeObject<Device>(data)!;
                    if (device == null) throw new JsonSerializationException("Unable to deserialize a device from json");

                    ProcessEnrolledDevice(daoTransaction, device!);
                    break;
                }

            case NotificationType.StatusReport:
                {
                    var device = JsonConvert.DeserializeObject<Device>(data)!;
                    if (device == null) throw new JsonSerializationException("Unable to deserialize a device from json");

                    ProcessDeviceStatusReport(daoTransaction, device!);
                    break;
                }

            case NotificationType.Command:
                {
                    var operation = JsonConvert.DeserializeObject<Operation>(data);
                    if (operation == null) throw new JsonSerializationException("Unable to deserialize an operation from json");

                    ProcessOperation(daoTransaction, operation);
                    break;
                }

            case NotificationType.UsageLogs:
                {
                    var usageLogs = JsonConvert.DeserializeObject<BatchUsageLogEvents>(data);
                    if (usageLogs == null) throw new JsonSerializationException("Unable to deserialize log events from json");

                    ProcessLogEvent(daoTransaction, usageLogs);
                    break;
                }

            case NotificationType.EnterpriseUpgrade:
                {
                    var upgradeEvent = JsonConvert.DeserializeObject<gapi.models.enterprises.EnterpriseUpgradeEvent>(data);
                    if (upgradeEvent == null) throw new JsonSerializationException("Unable to deserialize enterprise upgrade event from json");

                    _androidEngine.ProcessEnterpriseUpgradeEvent(daoTransaction, upgradeEvent);
                    break;
                }

            // Any other type throws, so the row is flagged Skip instead of being deleted.
            default:
                throw new NotSupportedException($"Notification type {notificationType} is not yet supported");
        }
    }

    /// <summary>
    /// A status report is processed only for a device already stored; for an unknown device name it
    /// logs a warning and the notification counts as handled.
    /// </summary>
    private void ProcessDeviceStatusReport(DaoTransaction daoTransaction, Device device)
    {
        try
        {
            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            var deviceReceived = daoAndroidDevice.Get(device.Name);
            if (deviceReceived == null) throw new ObjectNotFoundException(device.Name, typeof(AndroidDevicePoco));
            
            _androidEngine.ProcessDevice(daoTransaction, device);
        }
        catch (ObjectNotFoundException ex) when (ex.PersistentClass == typeof(AndroidDevicePoco))
        {
            _logger.Warn($"Device {ex.Identifier} not found in database, it may have been deleted");
        }
    }

    /// <summary>
    /// An enrolled device is processed whether or not it is stored; only a missing policy is
    /// swallowed, and other lookup failures propagate to Dequeue.
    /// </summary>
    private void ProcessEnrolledDevice(DaoTransaction daoTransaction, Device device)
    {
        try
        {
            _androidEngine.ProcessDevice(daoTransaction, device);
        }
        catch (ObjectNotFoundException ex) when (ex.PersistentClass == typeof(AndroidPolicyPoco))
        {
            _logger.Warn($"Policy {ex.Identifier} not found in database, it may have been deleted");
        }
    }

    /// <summary>
    /// Only a missing stored operation is swallowed; other errors propagate to Dequeue and flag the
    /// row Skip.
    /// </summary>
    private void ProcessOperation(DaoTransaction daoTransaction, Operation operation)
    {
        try
        {
            _androidEngine.ProcessOperation(daoTransaction, operation);
        }
        catch (ObjectNotFoundException ex) when (ex.PersistentClass == typeof(AndroidOperationPoco))
        {
            _logger.Warn($"Operation {ex.Identifier} not found in database, it may have been deleted");
        }
    }

    /// <summary>
    /// Applies each usage log event to the stored device, saving the device after each event. A
    /// failing event is logged and skipped, so later events in the batch still apply.
    /// </summary>
    private void ProcessLogEvent(DaoTransaction daoTransaction, BatchUsageLogEvents logEvents)
    {
        try
        {
            var daoAndroidDevice = _daoAndroidFactory.CreateDaoAndroidDevice(daoTransaction);
            var deviceReceived = daoAndroidDevice.Get(logEvents.DeviceName);
            if (deviceReceived == null) throw new ObjectNotFoundException(logEvents.DeviceName, typeof(AndroidDevicePoco));

            foreach (var logEvent in logEvents.UsageLogEvents)
            {
                try
                {
                    _androidEngine.ProcessLogEvent(daoTransaction, deviceReceived, logEvents.RetrievalTime, logEvent);
                    daoAndroidDevice.Update(deviceReceived);
                }
                catch (Exception ex)
                {
                    _logger.Error("Unable to process log event", ex);
                }
            }
        }
        catch (ObjectNotFoundException ex) when (ex.PersistentClass == typeof(AndroidDevicePoco))
        {
            _logger.Warn($"Device {ex.Identifier} not found in database, it may have been deleted");
        }
    }
}
