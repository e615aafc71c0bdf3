/*
 * Abstract application-configuration adapter with no members of its own; a subclass must supply
 * the IExecutor, which goes unchanged to the base constructor.
 */
using Miletia.Agent.Core.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Toolkit;

namespace Miletia.Agent.Unix.Adapters
{
	public abstract class AdapterApplicationConfigurationUnix : AdapterApplicationConfigurationBase
	{
		// --------------------------------------------------------------------
		protected AdapterApplicationConfigurationUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
