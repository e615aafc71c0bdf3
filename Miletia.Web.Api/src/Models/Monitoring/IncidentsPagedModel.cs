using System;
using System.Collections.Generic;

namespace Miletia.Web.Api.Models.Monitoring
{
	/// <summary>
	/// One page of incidents; TotalCount counts them over all pages.
	/// </summary>
	[Serializable]
	public class IncidentsPagedModel
	{
		public int Page { get; set; }
		public int PageSize { get; set; }
		public int TotalCount { get; set; }
		public List<IncidentModel> Data { get; set; }
	}

	[Serializable]
	public class IncidentModel
	{
		public int Id { get; set; }
		public string Status { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public bool Ack { get; set; }
		public string Comment { get; set; }
		public int NumberAlerts { get; set; }
		public string ClosedBy { get; set; }
		public TimeSpan Duration { get; set; }
		public int AgentId { get; set; }
		public string Hostname { get; set; }
		public string IpAddress { get; set; }
		public string RuleName { get; set; }
		public string AlertLevel { get; set; }
	}
}
