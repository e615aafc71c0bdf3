/*
 * Abstract device-configuration adapter layer with no fields or methods of its own.
 */
using Miletia.Agent.Core;
using Miletia.Agent.Core.Adapters;
using Miletia.Common;
using System.Management;
using Miletia.Common.Agent;
using System.IO.Compression;

namespace Miletia.Agent.Unix.Adapters
{
	/// <summary>
	/// Only derived classes can construct it, and each must pass an IExecutor straight through to
	/// the base.
	/// </summary>
	public abstract class AdapterDeviceConfigurationUnix : AdapterDeviceConfigurationBase
	{
		// --------------------------------------------------------------------
		protected AdapterDeviceConfigurationUnix(IExecutor executor)
			: base(executor)
		{
		}
	}
}
