/*
 * Adds only the DeviceAgentVersion string to the enrolled-agent view base.
 */
namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	public class AgentEnrolledViewPoco : AgentEnrolledBasePoco
	{
		public virtual string DeviceAgentVersion { get; set; }

		public AgentEnrolledViewPoco()
		{
		}
	}
}
