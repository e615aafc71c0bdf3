using System.Linq;
using Miletia.Common.Logging;
using Miletia.LogViewerEngine;
using Xunit;

namespace Miletia.Server.Services.Tests
{
    public class LogViewerTests
    {
        [Fact]
        public void ManagerViewerKeepsEntriesRaisedThroughLogger()
        {
            var viewer = LogViewerManager.Get(LogType.Manager);

            Logger.GetLogger(this).Error("disk {0} is full", "C:");

            var entry = viewer.GetLogEvents().FirstOrDefault(x => x.Message == "disk C: is full");
            Assert.NotNull(entry);
            Assert.Equal(LogLevel.Error, entry.Level);
            Assert.DoesNotContain(LogViewerManager.Get(LogType.Database).GetLogEvents(), x => x.Message == "disk C: is full");
        }
    }
}
