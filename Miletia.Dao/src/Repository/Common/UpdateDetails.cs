/*
 * Three small result shapes: an agent's update flags with its OS family, and a count paired with
 * either an OS family or a version string.
 */
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Common
{
	public class UpdateDetails
	{
		public bool HasCriticalUpdates { get; set; }
		public bool HasUpdates { get; set; }
		public int AgentId { get; set; }
		public OSFamily OsFamily { get; set; }
	}

	public class OsDetails
	{
		public int Count { get; set; }
		public OSFamily OsFamily { get; set; }
	}

	public class VersionDetails
	{
		public int Count { get; set; }
		public string Version { get; set; }
	}
}
