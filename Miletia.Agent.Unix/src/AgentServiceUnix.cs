/*
 * Agent service class whose only member is a constructor with no parameters, so all behaviour
 * comes from AgentService.
 */
using System.Management;
using Miletia.Agent.Unix.Adapters;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Commands;

using Miletia.Agent.Core;
using Miletia.Toolkit;
using Miletia.Agent.Core.Adapters;
using System.Net.NetworkInformation;
using System.Configuration.Assemblies;

namespace Miletia.Agent.Unix
{
	/// <summary>
	/// The class is not abstract, but the protected constructor limits creation to derived classes
	/// or its own members; the base parameterless constructor runs implicitly.
	/// </summary>
	public class AgentServiceUnix : AgentService
	{
		// --------------------------------------------------------------------
		protected AgentServiceUnix()
		{
		}
	}
}
