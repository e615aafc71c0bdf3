/*
 * Supplies the macOS profile-management adapter, which inherits all behaviour from the Unix
 * adapter unchanged.
 */
using Miletia.Agent.Unix.Adapters;
using Miletia.Common.Agent;

namespace Miletia.Agent.MacOS.Adapters
{
  public class AdapterProfilManagementMacOs : AdapterProfilManagementUnix
  {
    public AdapterProfilManagementMacOs(IExecutor executor)
      : base(executor)
    {
    }
  }
}
