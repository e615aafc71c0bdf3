/*
 * Checks the server certificate's expiration once at start and then once a day, and asks the mail
 * utilities to send a notification when it expires within three months. Start creates a single
 * engine using double-checked locking. On servers other than SaaS ones, the constructor runs the
 * first check at once and arms a daily timer whose first tick is at the next local midnight.
 */
using System;
using System.Globalization;
using System.Threading;
using Miletia.BaseConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Web.Manager.Pulse;
using Miletia.Web.Server.Administration;

namespace Miletia.Web.Manager.Engine
{
    public class PeriodicNotificationEngine
    {
        private static readonly object _engineLocker = new object();
        private static PeriodicNotificationEngine _engine;

        /// <summary>
        /// Held in a field so the timer stays referenced for as long as the engine is; it stays
        /// null on SaaS servers.
        /// </summary>
        private readonly Timer _certificateExpirationTimer;

        private readonly CultureInfo _culture;

        public static void Start()
        {
            if (_engine == null)
            {
                lock (_engineLocker)
                {
                    if (_engine == null)
                        _engine = new PeriodicNotificationEngine();
                }
            }
        }

        private PeriodicNotificationEngine()
        {
            Miletia.Common.Logging.Logger.GetLogger(this).Info("Starting notification engine");
            _culture = new CultureInfo("en-US");

            if (!ConfigurationManager.IsSaasServer())
                _certificateExpirationTimer = InitializeCertificateExpirationTimer();
        }

        /// <summary>
        /// The first check runs synchronously inside the constructor, so Start blocks until it
        /// finishes. The due time is the gap to the next midnight: at 22:30 it is 1 h 30 min, after
        /// which the timer repeats every 24 hours.
        /// </summary>
        private Timer InitializeCertificateExpirationTimer()
        {
            //Send alert on launch of the engine
            SendCertificateExpirationNotification();

            // Delay until the beginning of the next day
            var dueTime = DateTime.Today.AddDays(1) - DateTime.Now;

            // (Re)Set every day the certificate expiration date control
            return new Timer(SendCertificateExpirationNotification,
                null,
                dueTime,
                TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Convert.ToDateTime parses with the current thread's culture, which is why the caller
        /// sets en-US first; the string comes from the certificate returned by
        /// GetCertificate(null).
        /// </summary>
        private DateTime GetCertificateExpirationDate()
        {
            return Convert.ToDateTime(ServerAdministration.GetServerAdministration().GetCertificate(null).GetExpirationDateString());
        }

        private void SendCertificateExpirationNotification(object state = null)
        {
            try
            {
                // For scheduled method, use english culture for parsing date
                Thread.CurrentThread.CurrentCulture = _culture;

                Miletia.Common.Utils.Utils.SetThreadName("Send certificate expiration notification");

                DateTime dateExpiration = GetCertificateExpirationDate();
                // Compares against three calendar months from today: a certificate expiring in two
                // months is passed on for notification, while one expiring in four is skipped
                // without opening a database context.
                if (dateExpiration <= DateTime.Today.AddMonths(3))
                {
                    using (var daoContext = DaoContext.Create(false))
                    {
                        var dao = new MailUtils(daoContext.DaoFactory, daoContext.Transaction);

                        try
                        {
                            dao.CheckCertificateDateForNotification(dateExpiration);
                        }
                        catch (Exception ex)
                        {
                            // Failures while notifying are handed to the context with a message.
                            // Errors from reading or parsing the date, or from opening the
                            // context, fall to the outer catch and are only logged, so no
                            // exception leaves the timer callback.
                            daoContext.ExceptionHandled(ex, "Unable to send the certificate expiration alert !");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Miletia.Common.Logging.Logger.GetLogger(this).Error("An errors occurs while checking certificate expiration !", ex);
            }
        }
    }
}
