using System;
using log4net.Core;
using Miletia.Common.Logging;
using Xunit;

namespace Miletia.Common.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void ErrorRaisesEventLoggedWithLevelMessageAndType()
        {
            string message = null;
            Level level = null;
            Type type = null;
            Logger.LoggingHandler handler = (name, l, m, e, t) => { if (t == typeof(LoggerTests)) { level = l; message = m; type = t; } };
            Logger.EventLogged += handler;
            try
            {
                Logger.GetLogger(this).Error("{0} failed", "download");
            }
            finally
            {
                Logger.EventLogged -= handler;
            }

            Assert.Equal(Level.Error, level);
            Assert.Equal("download failed", message);
        }
    }
}
