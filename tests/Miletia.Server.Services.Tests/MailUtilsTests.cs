using System;
using System.Linq;
using System.Text;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Manager;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Xunit;

namespace Miletia.Server.Services.Tests
{
    public class MailUtilsTests
    {
        private static SmtpConfiguration Smtp(SmtpListener listener) => new SmtpConfiguration
        {
            Host = "127.0.0.1",
            Port = (ushort)listener.Port,
            Timeout = 10000,
            Sender = "manager@example.test"
        };

        private static MailSendModel Model(params string[] to) => new MailSendModel
        {
            To = to.ToList(),
            Subject = "Alert on {2}",
            Body = "<p>{0} ({1}): device {2} is {3}</p>",
            BodyArgs = new object[] { "Manager", "https://manager.test", "PC-42", "offline" },
            Html = true
        };

        [Fact]
        public void SendsTheTemplatedMailToEachRecipient()
        {
            using (var listener = new SmtpListener())
            {
                MailUtils.SendMail(Model("a@example.test", "b@example.test"), Smtp(listener));

                Assert.Equal(new[] { "a@example.test", "b@example.test" }, listener.Messages.Select(x => x.Key));
                var message = Decode(listener.Messages[0].Value);
                Assert.Contains("Alert on PC-42", message);
                Assert.Contains("<p>Manager (https://manager.test): device PC-42 is offline</p>", message);
            }
        }

        [Fact]
        public void RefusedRecipientIsReportedAfterTheOthersAreServed()
        {
            using (var listener = new SmtpListener())
            {
                listener.Refused.Add("b@example.test");

                var error = Assert.Throws<LocalizedException>(() => MailUtils.SendMail(Model("b@example.test", "c@example.test"), Smtp(listener)));

                Assert.Equal(new[] { "c@example.test" }, listener.Messages.Select(x => x.Key));
                Assert.Equal(22020113, error.MessageNumber);
                Assert.Contains("b@example.test", (string)error.MessageParams[0]);
            }
        }

        /// <summary>
        /// Headers followed by the body, decoded when the client sent it in base64.
        /// </summary>
        private static string Decode(string raw)
        {
            var parts = System.Text.RegularExpressions.Regex.Split(raw, @"\r?\n\r?\n");
            var body = string.Join("\n", parts.Skip(1));
            if (parts[0].IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim()));
            }
            return parts[0] + "\n" + body;
        }
    }
}
