using System.Collections.Generic;
using System.IO;
using System.Text;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Ftp;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Utils;
using Xunit;

namespace Miletia.Common.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Answers CPU monitoring with a list, or with an error model when told to fail.
        /// </summary>
        private sealed class CpuAdapter : IAdapterConfiguration
        {
            public bool Fail;
            public IExecutor AgentService => null;
            public bool IsAvailable() => true;
            public IList<ICommand<IModelCommand>> GetConfiguration() => null;

            public IModel Do(ICommand<IModelCommand> command)
            {
                if (Fail)
                    return new ModelError { MessageNumber = 0x404003, Message = "Timeout" };
                return new ModelList<MonitorCpuModel>(new[] { new MonitorCpuModel(), new MonitorCpuModel() });
            }
        }

        [Fact]
        public void CommandRunsThroughItsAdapterAndCarriesTheListBackOrNoModelOnError()
        {
            var command = new CpuAdapter().ProcessCommand<MonitorCpuCommand, IModelList<MonitorCpuModel>>();
            Assert.Equal(2, command.Model.Count);

            var failed = new CpuAdapter { Fail = true }.ProcessCommand<MonitorCpuCommand, IModelList<MonitorCpuModel>>();
            Assert.NotNull(failed);
            Assert.Null(failed.Model);
        }

        private sealed class FileFtp : IFtpRequest
        {
            public string Xml;
            public IModel TestConnection(string ftpPath, string findFile = null) => null;
            public List<string> ListDirectory() => null;
            public List<string> ListDirectory(string path) => null;
            public System.Net.FtpWebResponse UploadFile(string path, string file, string fullPathLocal) => null;

            public Stream DownloadFileToStream(string path, string file, out IModelError modelError)
            {
                modelError = null;
                return new MemoryStream(Encoding.UTF8.GetBytes(Xml));
            }
        }

        private const string Versions = "<Info><Imaging><Version>2.1.0.0</Version><Path>img/2.1</Path></Imaging>"
            + "<Profil><Version>1.0.0.0</Version><Path>prof/1.0</Path></Profil>"
            + "<Agent><Version>0.0.0.0</Version><Path>agent/0.1</Path></Agent></Info>";

        [Fact]
        public void FtpUpdateReadsVersionsAndFlagsOnlyNewerParts()
        {
            var helper = new FtpUpdateHelper(new FileFtp { Xml = Versions });
            var agent = new AgentInfo { ImageVersion = new System.Version(2, 0), ProfilVersion = new System.Version(1, 0, 0, 0) };

            Assert.True(helper.CheckUpdate(agent, "/", "version.xml"));
            Assert.True(helper.ImagingUpdateAvailable);
            Assert.False(helper.ProfilUpdateAvailable);
            Assert.Equal("img/2.1", helper.imagingPath);
            Assert.False(helper.AgentUpdateAvailable);
        }

        [Fact]
        public void FtpUpdateReportsNoUpdateWhenNothingIsNewer()
        {
            var helper = new FtpUpdateHelper(new FileFtp { Xml = Versions });
            var agent = new AgentInfo { ImageVersion = new System.Version(2, 1, 0, 0), ProfilVersion = new System.Version(1, 0, 0, 0) };

            Assert.False(helper.CheckUpdate(agent, "/", "version.xml"));
            Assert.Equal(0x404003, helper.GetError().MessageNumber);
        }

        [Fact]
        public void ZoneThatKeptItsSummerTimeConvertsAtItsNewOffset()
        {
            // The zone data has Vancouver stay on -07:00 from 2026 on.
            var instant = NodaTime.Instant.FromUtc(2030, 1, 15, 12, 0);
            var expected = NodaTime.DateTimeZoneProviders.Tzdb["America/Vancouver"].GetUtcOffset(instant).ToTimeSpan();

            Assert.Equal(expected, "America/Vancouver".FindTimezone().GetUtcOffset(instant.ToDateTimeUtc()));
        }
    }
}
