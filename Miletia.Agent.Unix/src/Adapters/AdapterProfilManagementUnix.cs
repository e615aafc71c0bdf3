/*
 * Abstract profile-management adapter layer that declares no fields or methods of its own.
 */
using System.IO.Compression;
using System.Management;
using Miletia.Agent.Core.Adapters;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Commands;


namespace Miletia.Agent.Unix.Adapters
{
	/// <summary>
	/// Construction is limited to subclasses, and the executor they provide reaches the base
	/// constructor unchanged.
	/// </summary>
	public abstract class AdapterProfilManagementUnix : AdapterProfilManagementBase
	{
		// --------------------------------------------------------------------
		protected AdapterProfilManagementUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
