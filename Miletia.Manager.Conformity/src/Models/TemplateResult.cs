/*
 * Models per-agent conformity outcomes: a TemplateResult for one template and agent, holding a
 * PropertyResult for each checked property.
 */
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Conformity.Models
{
using System;
using System.Collections.Generic;

	[Serializable]
	public class PropertyResult
	{

		public Int32 AgentId { get; set; }
		public Int32 PropertyId { get; set; }
		public bool? Result { get; set; }
		public string Value { get; set; }

		/// <summary>
		/// Result and Value start as null and stay null until a caller assigns them.
		/// </summary>
		public PropertyResult(Int32 propertyId, Int32 agentId)
		{
			PropertyId = propertyId;
			AgentId = agentId;
			Result = null;
			Value = null;
		}

	}

	[Serializable]
	public class TemplateResult
	{
		public Int32 TemplateId { get; set; }
		public Int32 AgentId { get; set; }
		public bool? Result { get; set; }
		/// <summary>
		/// The list is not created by this class, so it stays null until assigned.
		/// </summary>
		public List<PropertyResult> PropertyResults { get; set; }

		public int AgentGroupId { get; set; }
		public OSFamily AgentFamily { get; set; }
	}

}
