using System;
using System.Runtime.InteropServices;
using Miletia.Common.Agent;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Models;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.Imaging
{
    /// <summary>
    /// Imaging on Windows Embedded Standard 7 ("wes7" in imaging.xml). Each mode needs nothing
    /// beyond what ImagingAdapter does: imaging.xml is written next to the imaging tools, and the
    /// reboot hands over to them.
    /// </summary>
    [Guid("f39d94ac-9a8f-3584-96b3-81c86804abff")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
    public class ImagingWes7Adapter : ImagingAdapter
    {
        public ImagingWes7Adapter(IExecutor agentService) : base(agentService)
        {
        }

        protected override string OsName
        {
            get { return "wes7"; }
        }

        protected override IModel Clone(ImagingCommand command)
        {
            return command.Model;
        }

        protected override IModel Restore(ImagingCommand command)
        {
            return command.Model;
        }

        protected override IModel Reset(ImagingCommand command)
        {
            return command.Model;
        }
    }
}
