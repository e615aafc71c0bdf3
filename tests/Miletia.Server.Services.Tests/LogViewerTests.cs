using System.IO;
using System.Linq;
using System.Threading;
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

        [Fact]
        public void DatabaseViewerLoadsAFileWhoseFirstLineIsNoEvent()
        {
            // The viewer reads its files from the folder above the working one.
            var file = Path.GetFullPath("../Log.NHibernate.xml");
            File.WriteAllText(file, "clipped line\n<log4j:event logger=\"x\" timestamp=\"1000\" level=\"ERROR\" thread=\"1\"><log4j:message>table lost</log4j:message></log4j:event>\n");
            try
            {
                var viewer = LogViewerManager.Get(LogType.Database);
                viewer.Load();
                Assert.True(SpinWait.SpinUntil(() => viewer.GetLogEvents().Any(x => x.Message == "table lost"), 10000));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
