using System;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Utils;
using Miletia.Manager.Engines.Metrics;
using Xunit;

namespace Miletia.Server.Logic.Tests
{
    public class MetricsServiceTests
    {
        [Fact]
        public void MetricsRefusedByTheApiAreSentByMail()
        {
            using (var api = new HttpStandIn(18081, 503))
            using (var smtp = new SmtpListener())
            {
                var smtpConfiguration = new SmtpConfiguration { Host = "127.0.0.1", Port = (ushort)smtp.Port, Sender = "manager@localhost", Timeout = 10000 };
                var report = new MetricsReport { ReportDate = new DateTime(2024, 1, 5), ServerNameIndication = "manager.local", UsersQuantity = 3 };

                Assert.True(new MetricsService(smtpConfiguration, Guid.NewGuid()).SendMetrics(report));

                Assert.StartsWith("POST /metrics", api.Requests[0].Key);
                Assert.Contains("\"UsersQuantity\":3", api.Requests[0].Value);
                Assert.Single(smtp.Messages);
                Assert.Contains("Daily Metrics - 2024-01-05", smtp.Messages[0]);
                Assert.Contains("metrics_20240105.json", smtp.Messages[0]);
            }
        }
    }
}
