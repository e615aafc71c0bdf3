/*
 * Abstract common adapter that adds nothing to its base and only forwards a subclass's IExecutor
 * to the base constructor.
 */
using Miletia.Agent.Core.Adapters;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using Miletia.Toolkit;
using System.Management;

namespace Miletia.Agent.Unix.Adapters
{
	public abstract class AdapterCommonUnix : AdapterCommonBase
	{
		// --------------------------------------------------------------------
		protected AdapterCommonUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
