/*
 * Emails administrators about certificate expiration, database size and required manual cleaning,
 * and also declares a pulse engine subclass built from an app setting. Each public send method
 * loads the active users of the "notification_system" role who have an email, builds one
 * templated, localized mail per user and publishes it as a command on the shared transaction. A
 * failure for one user is logged and the loop goes on, and the method returns true when at least
 * one mail went out. Certificate alerts are throttled by the persisted "SYSTEM.ALERT.SCHEDULE"
 * setting, which moves one tier along the chain after each successful send.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Engine.Pulse;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.SchedulingEngine;
using Miletia.Common.Command;

namespace Miletia.Web.Manager.Pulse
{
    /// <summary>
    /// Passes a fixed engine name and the raw "ManagerPulseDelay" app setting string to the base
    /// pulse engine.
    /// </summary>
    public class ManagerPulseEngine : PulseEngine
    {
        public ManagerPulseEngine()
            : base("Miletia_Pulse_Manager", System.Configuration.ConfigurationManager.AppSettings["ManagerPulseDelay"])
        {
        }
    }

    public class MailUtils
    {
        /// <summary>
        /// Used to create the user DAO per lookup and the configuration DAO once, both bound to the
        /// same transaction.
        /// </summary>
        private readonly DaoFactory _daoFactory;

        /// <summary>
        /// Shared by user lookups, configuration saves and command publishing, so all of them run
        /// in the same transaction.
        /// </summary>
        private readonly DaoTransaction _daoTransaction;

        /// <summary>
        /// Only used to persist the configuration; reads and writes of values go through static
        /// calls on the type.
        /// </summary>
        private readonly DaoManagerConfiguration _daoManagerConfiguration;

        public MailUtils(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            _daoFactory = daoFactory;
            _daoTransaction = daoTransaction;
            _daoManagerConfiguration = _daoFactory.CreateDaoManagerConfiguration(daoTransaction);
        }

        /// <summary>
        /// Sends a certificate alert only when the expiration date falls in some alert window and
        /// that window's enum value is not above the stored tier. For example, an expiration 10
        /// days away gives TwoWeek, which is sent if the stored tier allows it. After a successful
        /// send, the stored tier (not the computed one) advances one step, so each tier is mailed
        /// once. If nothing was sent, the tier stays and the next check retries.
        /// </summary>
        internal void CheckCertificateDateForNotification(DateTime certificateExpirationDate)
        {
            var currentScheduleDelay = GetAlertSchedule();
            var schedule = AlertToProcess(certificateExpirationDate);
            if (schedule != AlertSchedule.None)
            {
                if (schedule <= currentScheduleDelay)
                {
                    var sent = SendSSLCertificateMailToAdmin(schedule, certificateExpirationDate);
                    if (sent)
                    {
                        SetNextAlertSchedule(currentScheduleDelay);
                    }
                    else
                    {
                        var logger = Logger.GetLogger(this);
                        logger.Warn("The certificate expiration alert was not successfully sent !");
                    }
                }
            }
        }

        /// <summary>
        /// Tests from the widest window to the narrowest and overwrites the result on each match,
        /// so the tightest matching window wins. For an expiration 5 days away, the 3-month,
        /// 1-month, 14-day and 7-day checks match and the 2-day check does not, giving OneWeek. A
        /// date already past matches every check and gives OneDay. A date more than three months
        /// away gives None. Only date parts are compared, against local DateTime.Today.
        /// </summary>
        private AlertSchedule AlertToProcess(DateTime expirationDate)
        {
            var alert = AlertSchedule.None;
            var now = DateTime.Today;
            if (expirationDate.Date <= now.AddMonths(3))
            {
                alert = AlertSchedule.ThreeMonth;
            }

            if (expirationDate.Date <= now.AddMonths(1))
            {
                alert = AlertSchedule.OneMonth;
            }

            if (expirationDate.Date <= now.AddDays(14))
            {
                alert = AlertSchedule.TwoWeek;
            }

            if (expirationDate.Date <= now.AddDays(7))
            {
                alert = AlertSchedule.OneWeek;
            }

            if (expirationDate.Date <= now.AddDays(2))
            {
                alert = AlertSchedule.TwoDay;
            }

            if (expirationDate.Date <= now.AddDays(1))
            {
                alert = AlertSchedule.OneDay;
            }

            return alert;
        }

        /// <summary>
        /// Reads the stored tier case-insensitively and starts from ThreeMonth. When the setting is
        /// empty, the parse is skipped, so ThreeMonth is written back and saved, which seeds the
        /// setting on first use.
        /// </summary>
        private AlertSchedule GetAlertSchedule()
        {
            var scheduleDelay = AlertSchedule.ThreeMonth;
            var configSchedule = DaoManagerConfiguration.GetConfig("SYSTEM.ALERT.SCHEDULE");
            if (string.IsNullOrEmpty(configSchedule) || !Enum.TryParse(configSchedule, true, out scheduleDelay))
            {
                DaoManagerConfiguration.SetConfig("SYSTEM.ALERT.SCHEDULE", scheduleDelay.ToString());
                _daoManagerConfiguration.SaveCurrentConfiguration();
            }

            return scheduleDelay;
        }

        /// <summary>
        /// Maps each tier to the next tighter one: ThreeMonth, OneMonth, TwoWeek, OneWeek, TwoDay,
        /// OneDay, then None. None or any other value also stays None. The result is saved by enum
        /// name so GetAlertSchedule can parse it back.
        /// </summary>
        private void SetNextAlertSchedule(AlertSchedule schedule)
        {
            var next = AlertSchedule.None;
            switch (schedule)
            {
                case AlertSchedule.ThreeMonth:
                    next = AlertSchedule.OneMonth;
                    break;
                case AlertSchedule.OneMonth:
                    next = AlertSchedule.TwoWeek;
                    break;
                case AlertSchedule.TwoWeek:
                    next = AlertSchedule.OneWeek;
                    break;
                case AlertSchedule.OneWeek:
                    next = AlertSchedule.TwoDay;
                    break;
                case AlertSchedule.TwoDay:
                    next = AlertSchedule.OneDay;
                    break;
                case AlertSchedule.OneDay:
                    next = AlertSchedule.None;
                    break;
                default:
                    break;
            }

            var logger = Logger.GetLogger(this);
            logger.Info(string.Format("Update delay for certificate expiration alert to ${0}", next));
            DaoManagerConfiguration.SetConfig("SYSTEM.ALERT.SCHEDULE", next.ToString());
            _daoManagerConfiguration.SaveCurrentConfiguration();
        }

        /// <summary>
        /// Because of the null-conditional, the recipient check throws only for a To list that
        /// exists but is empty.
        /// </summary>
        public void SendEmail(MailSendModel modelMail)
        {
            if (modelMail == null)
            {
                throw new ArgumentNullException("modelMail");
            }
            
            if (modelMail.To?.Count == 0)
            {
                throw new Exception("The mail to send doesn't have recipient !");
            }

            // The mail model travels inside a MailSendCommand wrapped in a CommandPoco with a
            // fresh Guid, with its type recorded as a string.
            var command = new CommandPoco
            {
                BinaryCommand = new MailSendCommand { Model = modelMail },
                CommandType = typeof(MailSendCommand).ToString(),
                Guid = Guid.NewGuid()
            };
            // Copies the wrapper's Guid onto the inner command, so both carry the same identifier.
            command.BinaryCommand.WebGuid = command.Guid;
            Publisher.PublishPoliciesCommands(_daoTransaction, new[] { command });
        }

        /// <summary>
        /// Keeps only activated users whose Email is non-null; an empty string still passes this
        /// filter.
        /// </summary>
        private IList<UserPoco> GetUsers()
        {
            var daoUser = _daoFactory.CreateDaoUser(_daoTransaction);
            var admins = daoUser.FindUsersInRole("notification_system");
            return admins.Where(x => x.IsActivate && x.Email != null).ToList();
        }

        /// <summary>
        /// Each user is handled on their own. A build failure or any exception from SendEmail is
        /// logged and skipped. With no eligible users, nbSent stays 0 and false is returned, so the
        /// caller does not advance the alert tier.
        /// </summary>
        public bool SendSSLCertificateMailToAdmin(AlertSchedule schedule, DateTime expiration)
        {
            var users = GetUsers();
            var nbSent = 0;
            foreach (var user in users)
            {
                try
                {
                    var mail = BuildSSLCertificateMailToAdmin(user, schedule, expiration);
                    if (mail != null)
                    {
                        SendEmail(mail);
                        nbSent++;
                    }
                    else
                    {
                        var logger = Logger.GetLogger(this);
                        logger.Warn("Unable to create the certificate expiration alert for user: " + user.Fullname);
                    }
                }
                catch (Exception ex)
                {
                    var logger = Logger.GetLogger(this);
                    logger.Warn("Unable to send the certificate expiration alert to user: " + user.Fullname, ex);
                }
            }

            return nbSent > 0;
        }

        /// <summary>
        /// Picks the localized phrase for the tier. None or any unlisted value leaves it as an
        /// empty string in the subject.
        /// </summary>
        private MailSendModel BuildSSLCertificateMailToAdmin(UserPoco user, AlertSchedule schedule, DateTime expiration)
        {
            var headerManager = Localization.Instance["Header_Manager"];
            var hostname = ManagerUtils.GetExternalHttpsAddress();
            var scheduleMessage = string.Empty;
            switch (schedule)
            {
                case AlertSchedule.OneDay:
                    scheduleMessage = Localization.Instance["NotificationCertificateExpiracOneDay"];
                    break;
                case AlertSchedule.TwoDay:
                    scheduleMessage = Localization.Instance["NotificationCertificateExpiracTwoDays"];
                    break;
                case AlertSchedule.OneWeek:
                    scheduleMessage = Localization.Instance["NotificationCertificateExpiracyOneWeek"];
                    break;
                case AlertSchedule.TwoWeek:
                    scheduleMessage = Localization.Instance["NotificationCertificateExpiracyTwoWeeks"];
                    break;
                case AlertSchedule.OneMonth:
                    scheduleMessage = Localization.Instance["NotificationCertificateExpiracyOneMonth"];
                    break;
                case AlertSchedule.ThreeMonth:
                    scheduleMessage = Localization.Instance["NotificationCertificateExpiracyThreeMonths"];
                    break;
            }

            // Converts the expiration to local time and formats it as day/month/two-digit year, a
            // dash, then 24-hour hours and minutes.
            var localExpiration = expiration.ToLocalTime();
            var expirationDate = localExpiration.ToString("dd/MM/yy - HH:mm");
            var sentBy = Localization.Instance["Mail_SentBy"];
            var receive = Localization.Instance["Mail_ReceiveAsAdmin"];
            var bodyTitle = string.Format(Localization.Instance["Mail_CertificateExpirationSubject"], scheduleMessage);
            var bodyMessage = string.Format(Localization.Instance["Mail_CertificateExpirationContent"], expirationDate);
            // The shared template helper may return null; callers treat that as a build failure
            // and log it.
            var mail = Miletia.Common.Manager.MailUtils.GetMailFromTemplate("certificate-expiration", headerManager, hostname, sentBy, bodyTitle, receive, bodyMessage);
            if (mail != null)
            {
                // Attaches the logo from the current OEM theme folder under the "logo.png" key and
                // addresses the mail to this single user.
                var image = "Content\\themes\\" + OemConfiguration.Theme + "\\images\\logo.png";
                mail.Pictures.Add("logo.png", image);
                mail.To = new List<string> { user.Email };
            }

            return mail;
        }

        /// <summary>
        /// Uses the caller's logger when given, otherwise this class's own. Per-user failures are
        /// logged the same way as for certificate alerts.
        /// </summary>
        public bool SendExpressEditionDatabaseSizeToAdmin(long databaseSize, ILogger logger = null)
        {
            if (logger == null)
            {
                logger = Logger.GetLogger(this);
            }

            var users = GetUsers();
            var nbSent = 0;
            foreach (var user in users)
            {
                try
                {
                    var mail = BuildExpressEditionDatabaseSizeToAdmin(user, databaseSize);
                    if (mail != null)
                    {
                        SendEmail(mail);
                        nbSent++;
                    }
                    else
                    {
                        logger.Warn("Unable to create the database size warning alert for user: " + user.Fullname);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to sent the database size warning alert to user: " + user.Fullname, ex);
                }
            }

            return nbSent > 0;
        }

        /// <summary>
        /// The long size arrives as a double and is divided by 1024 until below 1024, with each
        /// step moving one unit up from KB, so the input is labelled as kilobytes. Example:
        /// 3,145,728 becomes 3072, then 3, giving index 2, the GB unit.
        /// </summary>
        private MailSendModel BuildExpressEditionDatabaseSizeToAdmin(UserPoco user, double databaseSize)
        {
            var headerManager = Localization.Instance["Header_Manager"];
            var hostname = ManagerUtils.GetExternalHttpsAddress();

            var units = new[] { Localization.Instance["Common_Unit_KB"], Localization.Instance["Common_Unit_MB"], Localization.Instance["Common_Unit_GB"] };
            int unitIndex = 0;
            while (databaseSize >= 1024)
            {
                unitIndex++;
                databaseSize /= 1024;
            }

            var sentBy = Localization.Instance["Mail_SentBy"];
            var receive = Localization.Instance["Mail_ReceiveAsAdmin"];
            var bodyTitle = Localization.Instance["Database_Mail_ExpressEditionSubject"];
            // The "##.##" format keeps at most two decimals and drops trailing zeros: 3 prints as
            // "3" and 1.5 as "1.5".
            var bodyMessage = string.Format(Localization.Instance["Database_Mail_ExpressEditionContent"], databaseSize.ToString("##.##") + " " + units[unitIndex]);
            var mail = Miletia.Common.Manager.MailUtils.GetMailFromTemplate("express-edition", headerManager, hostname, sentBy, bodyTitle, receive, bodyMessage);
            if (mail != null)
            {
                var image = "Content\\themes\\" + OemConfiguration.Theme + "\\images\\logo.png";
                mail.Pictures.Add("logo.png", image);
                mail.To = new List<string> { user.Email };
            }

            return mail;
        }

        /// <summary>
        /// Builds the same template-based mail, with the limit date passed to Localization.Format
        /// using the "D" pattern.
        /// </summary>
        private MailSendModel BuildManualCleanRequiredToAdmin(UserPoco user, DateTime limitDateTime)
        {
            var headerManager = Localization.Instance["Header_Manager"];
            var hostname = ManagerUtils.GetExternalHttpsAddress();

            var sentBy = Localization.Instance["Mail_SentBy"];
            var receive = Localization.Instance["Mail_ReceiveAsAdmin"];
            var bodyTitle = Localization.Instance["Database_Mail_ManualCleanRequiredSubject"];
            var bodyMessage = string.Format(Localization.Instance["Database_Mail_ManualCleanRequiredContent"], Localization.Format(limitDateTime, "D"));
            var mail = Miletia.Common.Manager.MailUtils.GetMailFromTemplate("manual-clean-required", headerManager, hostname, sentBy, bodyTitle, receive, bodyMessage);
            if (mail != null)
            {
                var image = "Content\\themes\\" + OemConfiguration.Theme + "\\images\\logo.png";
                mail.Pictures.Add("logo.png", image);
                mail.To = new List<string> { user.Email };
            }

            return mail;
        }

        /// <summary>
        /// Same per-user send loop: failures are logged, and true is returned only if at least one
        /// mail was published.
        /// </summary>
        public bool SendManualCleanRequiredToAdmin(DateTime limitDateTime)
        {
            var users = GetUsers();
            var nbSent = 0;
            foreach (var user in users)
            {
                try
                {
                    var mail = BuildManualCleanRequiredToAdmin(user, limitDateTime);
                    if (mail != null)
                    {
                        SendEmail(mail);
                        nbSent++;
                    }
                    else
                    {
                        var logger = Logger.GetLogger(this);
                        logger.Warn("Unable to create the manual cleaning required alert for user: " + user.Fullname);
                    }
                }
                catch (Exception ex)
                {
                    var logger = Logger.GetLogger(this);
                    logger.Warn("Unable to send the manual cleaning required alert to user: " + user.Fullname, ex);
                }
            }

            return nbSent > 0;
        }
    }
}
