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
  /// The base Unix monitor adapter runs unchanged on this platform.
  /// </summary>
  public class AdapterMonitorMacOs : AdapterMonitorUnix
  {
    public AdapterMonitorMacOs(IExecutor executor)
      : base(executor)
    {
    }
  }
}
