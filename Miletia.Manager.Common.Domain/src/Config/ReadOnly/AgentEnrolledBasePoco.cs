/*
 * Adds licence, removed flag and enrollment state to the group projection and implements
 * IEnrolledAgentInfo, so code typed against that interface accepts these views as well as
 * AgentPoco.
 */
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	public abstract class AgentEnrolledBasePoco : AgentGroupBasePoco, IEnrolledAgentInfo
	{
		public virtual LicenseType Licence { get; set; }

		public virtual bool Removed { get; set; }

		public virtual EnrollementState EnrollementState { get; set; }

		protected AgentEnrolledBasePoco()
		{
		}
	}
}
