/*
 * Adds one IpAddress and one MacAddress string to the enrolled-agent view, rather than a list of
 * networks.
 */
namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	public class AgentEnrolledNetworkViewPoco : AgentEnrolledBasePoco
	{

		public virtual string IpAddress { get; set; }

		public virtual string MacAddress { get; set; }

		public AgentEnrolledNetworkViewPoco()
		{
		}
	}
}
