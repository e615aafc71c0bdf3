/*
 * Sends a MailMessage over SMTP and reports success as a bool instead of throwing. The
 * one-argument SendMail first calls Load to refill the private static settings, then passes them
 * to the explicit-settings overload. Load reads those settings either from application settings or
 * from ConfigurationBase. Every failure is logged and turned into false.
 */
using System;
using System.Net;
using System.Net.Mail;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.BaseConfiguration
{
    public class SmtpData
    {
        /// <summary>
        /// Runs on every one-argument send, so configuration changes take effect on the next mail.
        /// In the application-settings branch a missing or unparsable port, SSL flag or timeout
        /// silently becomes 0 or false.
        /// </summary>
        private static void Load()
        {
            if (ConfigurationManager.UseSaasSmtpConfig())
            {
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPPort"], out int port);
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPSsl"], out bool ssl);
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SaasSMTPTimeout"], out int timeOut);
                
                Host = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPHost"];
                Port = port;
                Ssl = ssl;
                Login = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPLogin"];
                Password = System.Configuration.ConfigurationManager.AppSettings["SaasSMTPPassword"];
                Timeout = timeOut;
            }
            else
            {
                Host = ConfigurationBase.GetConfig("MAIL.SMTP.HOST");
                Port = ConfigurationBase.GetConfig<int>("MAIL.SMTP.PORT");
                Ssl = ConfigurationBase.GetConfig<bool>("MAIL.SMTP.SSL");
                Login = ConfigurationBase.GetConfig("MAIL.SMTP.LOGIN");
                Password = ConfigurationBase.GetConfig("MAIL.SMTP.PASSWORD");
                Timeout = ConfigurationBase.GetConfig<int>("MAIL.SMTP.TIMEOUT");
            }
        }

        private static string Host { get; set; }

        private static int Port { get; set; }

        private static bool Ssl { get; set; }

        private static string Login { get; set; }

        private static string Password { get; set; }

        private static int Timeout { get; set; }

        public static bool SendMail(MailMessage mail, string host, int port, bool? ssl, string loginSmtp, string passwordSmtp, int timeout)
        {
            try
            {
                // The OR adds TLS 1.2 to the process-wide allowed protocols without removing any
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                // Without a login the mail goes without explicit credentials; Mono's client refuses
                // default (Windows) credentials, so they are only asked for on .NET Framework.
                var anonymous = string.IsNullOrWhiteSpace(loginSmtp) && string.IsNullOrWhiteSpace(passwordSmtp);
                var smtpClient = new SmtpClient
                {
                    Host = host,
                    Port = port,
                    Timeout = timeout,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    EnableSsl = ssl.HasValue && ssl.Value,
                    UseDefaultCredentials = anonymous && Type.GetType("Mono.Runtime") == null
                };

                // Credentials are set whenever either login or password is non-blank.
                if (!anonymous)
                {
                    // A login without a password falls back to the decrypted MAIL.SMTP.PASSWORD
                    // value, whichever source Load used.
                    if (string.IsNullOrWhiteSpace(passwordSmtp))
                        passwordSmtp = Utils.DecryptPassWord(ConfigurationBase.GetConfig("MAIL.SMTP.PASSWORD"));
                    smtpClient.Credentials = new NetworkCredential(loginSmtp, passwordSmtp);
                }

                // Send blocks until the server responds or the timeout elapses. Any exception
                // becomes a logged false.
                smtpClient.Send(mail);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(null).Error(ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Send mail with the configured mail server
        /// </summary>
        public static bool SendMail(MailMessage mail)
        {
            try
            {
                // Load and the decryption below sit inside this try, so their exceptions also
                // yield false rather than propagating.
                Load();

                // The stored password always goes through Utils.DecryptPassWord before reaching
                // the overload.
                return SendMail(mail, Host, Port, Ssl, Login, Utils.DecryptPassWord(Password), Timeout);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(null).Error(ex);
                return false;
            }
        }
    }
}
