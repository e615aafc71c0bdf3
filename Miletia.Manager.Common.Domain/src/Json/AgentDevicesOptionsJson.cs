/*
 * Holds device-selection options for a task in a flat data contract: three boolean switches and a
 * GroupValues string, nested inside TaskOptionsJson.
 */
using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.Json
{
	[DataContract(Name = "miletia-d${Version}.common.domain.json.manager.miletia", Namespace = "common.domain.json.manager.miletia")]
	public class AgentDevicesOptionsJson
	{
        public bool Selected { get; set; }
        public bool View { get; set; }
        public bool Group { get; set; }
        public string GroupValues { get; set; }
	}
}
