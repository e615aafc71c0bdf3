namespace Miletia.Web.Manager.Models.Miletia
{
	/// <summary>
	/// Snapshot of the agents the moderator lets in under its filter, with its settings.
	/// </summary>
	public class FilteredAgentsInfo
	{
		public AgentRequestInfo[] Devices { get; set; }

		public AgentFilterSettings Settings { get; set; }
	}
}
