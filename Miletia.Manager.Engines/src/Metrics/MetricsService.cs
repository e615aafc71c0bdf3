/*
 * Delivers a metrics report by posting it as JSON to an HTTP endpoint and, if that fails, by
 * emailing a plain-text summary with the same report attached as indented JSON. The constructor
 * settles on one SMTP configuration up front: the caller's if it is non-null and passes
 * MailUtils.IsValid, otherwise one built from manager configuration keys, and it throws if neither
 * is valid. SendMetrics blocks on the async path, which tries the API first and reaches email only
 * when the API attempt returns false. The chosen SMTP configuration and a single HttpClient are
 * the only state, both set once at construction.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Miletia.BaseConfiguration.Models;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Utils;
using Miletia.Dao.Repository.WebManager;

namespace Miletia.Manager.Engines.Metrics
{
    /// <summary>
    /// Each instance creates its own HttpClient and resolves its SMTP settings once, so later
    /// changes to configuration keys are not seen by an existing instance.
    /// </summary>
    public class MetricsService
    {
        /// <summary>
        /// appSettings "MetricsApiUrl" replaces the placeholder endpoint when set.
        /// </summary>
        private static string API_ENDPOINT => System.Configuration.ConfigurationManager.AppSettings["MetricsApiUrl"] ?? "https://metrics.telemetry.example";
        /// <summary>
        /// The placeholder is filled with the manager GUID in LoadDefaultSmtpConfiguration, giving
        /// each manager a distinct sender; a caller-supplied configuration keeps its own sender.
        /// </summary>
        private const string METRICS_SENDER = "metrics-{0}@telemetry.example";
        private const string METRICS_RECIPIENT = "metrics@telemetry.example";

        /// <summary>
        /// Never null once the constructor returns, because construction throws otherwise; the
        /// email path relies on this without checking.
        /// </summary>
        private readonly SmtpConfiguration _smtpConfiguration;
        private readonly ILogger _logger;
        /// <summary>
        /// The five-second timeout makes a slow or unreachable API fail quickly, which then hands
        /// over to the email fallback.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Example: a null smtpConfiguration skips straight to the default; if the default's host
        /// or login is missing so that IsValid rejects it, the field stays null and construction
        /// fails.
        /// </summary>
        public MetricsService(SmtpConfiguration smtpConfiguration, Guid managerId, ILogger logger = null)
        {
            _logger = logger ?? Logger.GetLogger(this);

            if (smtpConfiguration != null && MailUtils.IsValid(smtpConfiguration))
            {
                _smtpConfiguration = smtpConfiguration;
            }
            else
            {
                // The default is only read from configuration when the caller's settings are
                // missing or invalid.
                var serverConfiguration = LoadDefaultSmtpConfiguration(managerId);

                if (serverConfiguration != null && MailUtils.IsValid(serverConfiguration))
                {
                    _smtpConfiguration = serverConfiguration;
                }
            }

            if (_smtpConfiguration == null)
            {
                throw new TypeLoadException($"SMTP configuration is not valid, unable to initialize {nameof(MetricsService)}.");
            }

            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
        }

        /// <summary>
        /// Port 587, SSL and a 10000 ms timeout are fixed. Host, login and password come from
        /// configuration keys, and the password is kept encrypted here and only decrypted when a
        /// mail is sent.
        /// </summary>
        private SmtpConfiguration LoadDefaultSmtpConfiguration(Guid managerId)
        {
            return new SmtpConfiguration
            {
                Host = DaoManagerConfiguration.GetConfig("METRICS.SMTP_SERVER"),
                Port = 587,
                UseSsl = true,
                Login = DaoManagerConfiguration.GetConfig("METRICS.SMTP_LOGIN"),
                EncryptedPassword = DaoManagerConfiguration.GetConfig("METRICS.SMTP_PASSWORD"),
                Sender = string.Format(METRICS_SENDER, managerId),
                Timeout = 10000
            };
        }

        /// <summary>
        /// Returns true when either channel delivered and false when both attempt methods reported
        /// failure; the caller gets no detail beyond what was logged.
        /// </summary>
        public bool SendMetrics(MetricsReport report)
        {
            return SendMetricsAsync(report).GetAwaiter().GetResult();
        }

        private async Task<bool> SendMetricsAsync(MetricsReport report)
        {
            // The order matters: email is only tried after the API attempt returns false, so a
            // successful API post never produces a second copy by mail.
            var sentByApi = await TrySendHttpAsync(report);

            if (sentByApi)
            {
                _logger.Info("Analytics data have been successfully sent to API");
                return true;
            }

            var sentByEmail = await TrySendViaEmailAsync(report);

            if (sentByEmail)
            {
                _logger.Info("Analytics data have been successfully sent by email");
                return true;
            }

            return false;
        }

        private async Task<bool> TrySendHttpAsync(MetricsReport report)
        {
            try
            {
                // Compact JSON from default serializer settings, unlike the indented JSON used for
                // the email attachment.
                var content = new StringContent(JsonConvert.SerializeObject(report), Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(API_ENDPOINT, content);

                // A non-success status such as 500 returns false without logging, which still
                // triggers the email fallback.
                return response.IsSuccessStatusCode;
            }
            catch (Exception error)
            {
                // Only the exception type name goes to the error log; the full exception is
                // written at debug level.
                _logger.Error($"Unable to send analytics data via API ({error.GetType().Name})");
                _logger.Debug(error);

                return false;
            }
        }

        private async Task<bool> TrySendViaEmailAsync(MetricsReport report)
        {
            // This call sits outside the try block, so anything it throws is not turned into a
            // false result here.
            Utils.EnsureSecurityProtocol(SecurityProtocolType.Tls12);

            try
            {
                using (var smtpClient = new SmtpClient(_smtpConfiguration.Host, _smtpConfiguration.Port))
                {
                    // SmtpClient.Timeout is in milliseconds; the default configuration's 10000
                    // gives ten seconds.
                    smtpClient.Timeout = (int)_smtpConfiguration.Timeout;
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Anonymous only when both login and password are blank; if just one is set,
                    // the credential branch runs and decryption is attempted.
                    var anonymous = string.IsNullOrWhiteSpace(_smtpConfiguration.Login) && string.IsNullOrWhiteSpace(_smtpConfiguration.EncryptedPassword);
                    // Mono's SmtpClient throws on default credentials: there it sends without any.
                    smtpClient.UseDefaultCredentials = anonymous && Type.GetType("Mono.Runtime") == null;
                    smtpClient.EnableSsl = _smtpConfiguration.UseSsl;

                    if (!anonymous)
                    {
                        string password = null;

                        // A failed decryption throws, which the catch below logs and turns into
                        // false.
                        if (!Utils.TryDecryptPassword(_smtpConfiguration.EncryptedPassword, out password))
                        {
                            throw new LocalizedException(22020118);
                        }

                        smtpClient.Credentials = new NetworkCredential(_smtpConfiguration.Login, password);
                    }

                    var mail = new MailMessage
                    {
                        From = new MailAddress(_smtpConfiguration.Sender, $"{report.ServerNameIndication} Metrics"),
                        Subject = string.Format("Daily Metrics - {0:yyyy-MM-dd}", report.ReportDate),
                        Body = FormatReport(report),
                        IsBodyHtml = false
                    };

                    mail.To.Add(METRICS_RECIPIENT);

                    var jsonAttachment = JsonConvert.SerializeObject(report, Formatting.Indented);

                    // The attachment name carries the report date as yyyyMMdd, and its stream
                    // holds the UTF-8 bytes of the indented JSON.
                    mail.Attachments.Add(new Attachment(
                        new MemoryStream(Encoding.UTF8.GetBytes(jsonAttachment)),
                        string.Format("metrics_{0:yyyyMMdd}.json", report.ReportDate),
                        "application/json"
                    ));

                    // Awaited inside the using block so the client is not disposed before sending
                    // completes.
                    await smtpClient.SendMailAsync(mail);
                }

                return true;
            }
            catch (Exception error)
            {
                _logger.Error("Unable to send analytics data via email", error);
                return false;
            }
        }

        /// <summary>
        /// Sections follow a fixed order, each under a 50-dash rule and followed by a blank line,
        /// with an 80-character '=' rule under the title. Two parts are conditional: license
        /// expiration only when ExpirationDate has a value, MQTT ports only when MqttIsLocal is
        /// true.
        /// </summary>
        private string FormatReport(MetricsReport report)
        {
            var body = new StringBuilder();

            body.AppendLine($"Daily Metrics Report - {report.ReportDate:yyyy-MM-dd}");
            body.AppendLine(new string('=', 80));
            body.AppendLine();

            body.AppendLine("General info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"Instance: {report.ServerNameIndication} [{report.ManagerIdentifier}]");
            body.AppendLine($"Version: {report.ManagerVersion}");
            body.AppendLine($"Environment: {(report.VirtualizedEnvironment ? "Virtualized" : "Bare-metal")}");
            body.AppendLine($"Quantity of users: {report.UsersQuantity}");
            body.AppendLine();

            body.AppendLine("Database info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"Version: {report.DatabaseVersion}");
            // Sizes are printed with their default ToString and no unit.
            body.AppendLine($"Size: {report.DatabaseRowsSize}");
            body.AppendLine($"Logs size: {report.DatabaseLogsSize}");
            body.AppendLine($"Clean enabled: {report.DatabaseCleanEnabled}");
            body.AppendLine();

            body.AppendLine("Licence info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"Registration level: {report.RegistrationLevel}");
            body.AppendLine($"Enrolled Devices: {report.EnrolledDevices}");
            body.AppendLine($"Agents Waiting Enrollment: {report.AgentsWaitingEnrollment}");
            body.AppendLine($"Seats Quantity: {report.SeatsQuantity}");

            if (report.ExpirationDate.HasValue)
            {
                body.AppendLine($"License expiration: {report.ExpirationDate:yyyy-MM-dd}");
            }

            body.AppendLine();

            body.AppendLine("Certificate info");
            body.AppendLine(new string('-', 50));
            // The "G" pattern formats the expiration as date and time in the current culture, so
            // output varies by server locale.
            body.AppendLine($"Certificate expiration: {report.CertificateExpiration:G}");
            body.AppendLine($"Exportable Private Key: {report.ExportablePrivateKey}");
            body.AppendLine();

            body.AppendLine("MQTT info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"MQTT Connected: {report.MqttConnected}");
            body.AppendLine($"MQTT Is local: {report.MqttIsLocal}");

            // For a non-local broker the port lines are left out entirely rather than printed
            // empty.
            if (report.MqttIsLocal)
            {
                body.AppendLine($"MQTT SSL Port: {report.MqttSslPort}");
                body.AppendLine($"MQTT WSS Port: {report.MqttWssPort}");
            }

            body.AppendLine();

            body.AppendLine("VNC Info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"VNC Agents Port: {report.VncAgentsPort}");
            body.AppendLine($"VNC Viewers Port: {report.VncViewersPort}");
            body.AppendLine($"VNC Embedded Enabled: {report.VncEmbeddedEnabled}");
            body.AppendLine($"VNC Auto Update Enabled: {report.VncAutoUpdateEnabled}");
            body.AppendLine();

            body.AppendLine("Automatic Updates Info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"Windows enabled: {report.WindowsAutoUpdatesEnabled}");
            body.AppendLine($"Windows failure quantity: {report.WindowsAutoUpdatesFailures}");
            body.AppendLine($"Linux enabled: {report.LinuxAutoUpdatesEnabled}");
            body.AppendLine($"Linux failure quantity: {report.LinuxAutoUpdatesFailures}");
            body.AppendLine();

            body.AppendLine("Identification failures Info");
            body.AppendLine(new string('-', 50));
            body.AppendLine($"Identification failures quantity: {report.IdentificationFailuresQuantity}");
            body.AppendLine($"Orphans quantity: {report.OrphansQuantity}");
            body.AppendLine();

            return body.ToString();
        }
    }
}
