using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;

namespace Miletia.Web.Manager.Models.Miletia
{
	/// <summary>
	/// Settings of the agent moderator, read from the appSettings AgentFilter (AgentFilter names,
	/// comma separated; Disabled when absent), AgentFilterAllowListSize (how many filtered agents
	/// are let in) and AgentFilterAllowedNetworks (IPv4 networks such as 10.0.0.0/8, comma
	/// separated; every address when absent).
	/// </summary>
	public class AgentFilterSettings
	{
		public AgentFilter AgentFilter { get; set; }

		public int AllowListSize { get; set; }

		public IList<AllowedNetwork> AllowedNetworks { get; set; }

		public AgentFilterSettings()
		{
			AgentFilter filter;
			this.AgentFilter = Enum.TryParse(ConfigurationManager.AppSettings["AgentFilter"], true, out filter) ? filter : AgentFilter.Disabled;
			int size;
			this.AllowListSize = int.TryParse(ConfigurationManager.AppSettings["AgentFilterAllowListSize"], out size) ? size : 0;
			var networks = ConfigurationManager.AppSettings["AgentFilterAllowedNetworks"];
			if (!string.IsNullOrWhiteSpace(networks))
			{
				this.AllowedNetworks = networks.Split(',').Select(x => new AllowedNetwork(x.Trim())).ToList();
			}
		}

		/// <summary>
		/// An IPv4 network written address/prefix length (a bare address is one host).
		/// </summary>
		public class AllowedNetwork
		{
			public string Network { get; private set; }

			private readonly uint _address;
			private readonly uint _mask;

			public AllowedNetwork(string network)
			{
				this.Network = network;
				var parts = network.Split('/');
				int prefix = parts.Length > 1 ? int.Parse(parts[1]) : 32;
				_mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
				_address = ToUInt(IPAddress.Parse(parts[0])) & _mask;
			}

			public bool Contains(string ipAddress)
			{
				IPAddress address;
				return IPAddress.TryParse(ipAddress, out address)
					&& address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
					&& (ToUInt(address) & _mask) == _address;
			}

			private static uint ToUInt(IPAddress address)
			{
				var bytes = address.GetAddressBytes();
				return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
			}
		}
	}
}
