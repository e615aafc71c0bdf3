using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Monitor;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Utils;

namespace Miletia.Agent.MacOS.Adapters
{
  /// <summary>
  /// The base Unix monitor adapter, adding the macOS system log to dumps.
  /// </summary>
  public class AdapterMonitorMacOs : AdapterMonitorUnix
  {
    public AdapterMonitorMacOs(IExecutor executor)
      : base(executor)
    {
    }

    protected override void DumpSystemLogs(Package package)
    {
      var systemLog = new System.IO.FileInfo("/var/log/system.log");
      if (systemLog.Exists)
        package.Add(systemLog);
    }
  }
}
