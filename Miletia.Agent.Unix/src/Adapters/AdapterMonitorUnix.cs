/*
 * Abstract monitoring adapter with no members beyond a constructor that passes its IExecutor to
 * the base.
 */
using System.Management;

using Miletia.Agent.Core.Adapters;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Toolkit;

namespace Miletia.Agent.Unix.Adapters
{
	public abstract class AdapterMonitorUnix : AdapterMonitorBase
	{
		// --------------------------------------------------------------------
		protected AdapterMonitorUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
