using System;
using System.Linq;

namespace Miletia.Web.Manager.Models.Miletia
{
	/// <summary>
	/// One agent seen by the agent moderator: every identifier it can be known by, its address and
	/// version. Two infos are equal when they share an identifier.
	/// </summary>
	public class AgentRequestInfo
	{
		public Guid[] AgentIdentifiers { get; private set; }

		public string IpAddress { get; private set; }

		public bool IsLegacy { get; set; }

		public Version Version { get; set; }

		public AgentRequestInfo(Guid[] agentIdentifiers, string ipAddress)
		{
			this.AgentIdentifiers = agentIdentifiers ?? new Guid[0];
			this.IpAddress = ipAddress;
		}

		/// <summary>
		/// Replaces the request address with the one the agent reports, when it reports one.
		/// </summary>
		public void SetIpAddress(string ipAddress)
		{
			if (!string.IsNullOrWhiteSpace(ipAddress))
			{
				this.IpAddress = ipAddress;
			}
		}

		public override bool Equals(object obj)
		{
			var other = obj as AgentRequestInfo;
			return other != null && this.AgentIdentifiers.Intersect(other.AgentIdentifiers).Any();
		}

		public override int GetHashCode()
		{
			return 0;
		}
	}
}
