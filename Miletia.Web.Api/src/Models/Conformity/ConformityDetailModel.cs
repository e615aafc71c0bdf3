using System;
using System.Collections.Generic;

namespace Miletia.Web.Api.Models.Conformity
{
	[Serializable]
	public class ConformityPercentageModel
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public double Percentage { get; set; }
	}

	[Serializable]
	public class ConformityDetailModel : ConformityPercentageModel
	{
		public string Description { get; set; }
		public int CompliantDevices { get; set; }
		public int NotCompliantDevices { get; set; }
	}

	/// <summary>
	/// One page of the devices of a template; TotalCount counts them over all pages.
	/// </summary>
	[Serializable]
	public abstract class ConformityDevicesDetailModel : ConformityPercentageModel
	{
		public string Description { get; set; }
		public int TotalCount { get; set; }
		public int Page { get; set; }
		public int PageSize { get; set; }
	}

	[Serializable]
	public class ConformityCompliantDetailModel : ConformityDevicesDetailModel
	{
		public List<ComplianceAgentInfo> CompliantDevices { get; set; }
	}

	[Serializable]
	public class ConformityNotCompliantDetailModel : ConformityDevicesDetailModel
	{
		public List<ComplianceAgentInfo> NotCompliantDevices { get; set; }
	}

	[Serializable]
	public class ComplianceAgentInfo
	{
		public int Id { get; set; }
		public string Hostname { get; set; }
		public string Ip { get; set; }
	}
}
