/*
 * Enrolled-agent view that adds one SecurityStatus value for each of seven checks, from
 * Antispyware through WSCService. These sit on top of the identity, group and enrollment fields it
 * inherits.
 */
namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
	public class DeviceSecurityDashboardPoco : AgentEnrolledBasePoco
	{
		public virtual SecurityStatus Antispyware { get; set; }

		public virtual SecurityStatus Antivirus { get; set; }

		public virtual SecurityStatus AutoUpdate { get; set; }

		public virtual SecurityStatus Firewall { get; set; }

		public virtual SecurityStatus InternetSettings { get; set; }

		public virtual SecurityStatus UACControl { get; set; }

		public virtual SecurityStatus WSCService { get; set; }

		public DeviceSecurityDashboardPoco()
		{
		}
	}
}
