/*
 * Gathers the options for creating a task in one data contract: two dates, a name, two boolean
 * switches, a notificationTaskGroupIds string, and nested recurrence and device-selection objects.
 * Both nested objects are plain references and stay null unless set.
 */
using System;
using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.Json
{
    [DataContract(Name = "miletia-d${Version}.common.domain.json.manager.miletia", Namespace = "common.domain.json.manager.miletia")]
    public class TaskOptionsJson
	{
        public DateTime PublishDate { get; set; }
        public DateTime DateStop { get; set; }
        public string TaskName { get; set; }
        public bool WakeOnLan { get; set; }
        public bool PersistenceEnd { get; set; }
        public string notificationTaskGroupIds { get; set; }
        public RecurrentOptionsJson RecurrentOptions { get; set; }
        public AgentDevicesOptionsJson AgentDevicesOptions { get; set; }

	}
}
