using Miletia.Agent.Core.Adapters;
using Miletia.Agent.Core.Commands;
using Miletia.Agent.Core.Extensions;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Common.Entities;
using Miletia.Common.Interfaces.Commands;
using Miletia.Toolkit;
using System.Management;
using Miletia.Agent.Core.Models;

namespace Miletia.Agent.Unix.Adapters
{
	/// <summary>
	/// Unix base for inventory. Abstract with a protected constructor, so only subclasses create
	/// it, each forwarding its executor to the base.
	/// </summary>
	public abstract class AdapterInventoryUnix : AdapterInventoryBase
	{
		// --------------------------------------------------------------------
		protected AdapterInventoryUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
