/*
 * Abstract inventory adapter that contributes no behaviour; a subclass's IExecutor is simply
 * handed to the base constructor.
 */
using Miletia.Agent.Core.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Toolkit;
using System.Management;

namespace Miletia.Agent.Unix.Adapters
{
	public abstract class AdapterInventoryUnix : AdapterInventoryBase
	{
		// --------------------------------------------------------------------
		protected AdapterInventoryUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
