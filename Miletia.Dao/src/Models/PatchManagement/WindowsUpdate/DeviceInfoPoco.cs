using System;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement;

namespace Miletia.Dao.Models.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Patch management state of one device; the DAO fills the projected properties by alias, the
    /// web manager adds the connection state and the installed write filter types.
    /// </summary>
    public class DeviceInfoPoco
    {
        public Guid AgentIdentifier { get; set; }
        public string DeviceAgentVersion { get; set; }
        public int? GroupId { get; set; }
        public string Hostname { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string OperatingSystem { get; set; }
        public bool? WindowsUpdateServiceDisabled { get; set; }
        public DateTime? LastSearchDate { get; set; }
        public UpdatesCheckStatus? LastSearchSucceed { get; set; }
        public UpdateCheckError LastSearchError { get; set; }
        public SearchStatus? SearchStatus { get; set; }
        public bool PatchManagementReady { get; set; }
        public bool WriteFilterAvailable { get; set; }
        public string WriteFilterType { get; set; }
        public bool WriteFilterState { get; set; }
        public bool IsOnline { get; set; }
        public bool MqttConnected { get; set; }
        public string[] WriteFilterTypes { get; set; }
    }
}
