using System.Management;

using Miletia.Agent.Core.Adapters;
using Miletia.Agent.Core.Commands;
using Miletia.Agent.Core.Extensions;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Entities;
using Miletia.Common.Interfaces.Commands;
using Miletia.Toolkit;
using Miletia.Agent.Core.Models;
using Miletia.Agent.Core.Enums;

namespace Miletia.Agent.Unix.Adapters
{
	/// <summary>
	/// Unix base for monitoring. It adds no members, so monitoring runs entirely in
	/// AdapterMonitorBase using the executor a subclass passes.
	/// </summary>
	public abstract class AdapterMonitorUnix : AdapterMonitorBase
	{
		// --------------------------------------------------------------------
		protected AdapterMonitorUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
