/*
 * Abstract general-configuration adapter whose only code is a constructor relaying the executor
 * upward.
 */
using System.IO.Compression;
using System.Security.Cryptography;

using Miletia.Agent.Core.Adapters;
using Miletia.Agent.Unix;
using Miletia.Common.Agent;
using Miletia.Common.Commands;
using System.Management;

namespace Miletia.Agent.Unix.Adapters
{
	/// <summary>
	/// The constructor is protected, so any instance is created through a concrete subclass that
	/// supplies the IExecutor.
	/// </summary>
	public abstract class AdapterGeneralConfigurationUnix : AdapterGeneralConfigurationBase
	{
		// --------------------------------------------------------------------
		protected AdapterGeneralConfigurationUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
