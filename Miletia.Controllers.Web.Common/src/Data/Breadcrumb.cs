using System;
using Newtonsoft.Json;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Controllers.Web.Common.Data
{
    /// <summary>
    /// Breadcrumb containing a currently chosen agent and/or group in the menu.
    /// <br />It's built with three elements as a possible null value:
    /// <br />
    /// <br />- a reference to the agent: any needed information about the agent should be consider as data about the agent itself. (So any reference to an agent in this object, must happened only in the device part).
    /// <br />- a reference to the group: any group information may (for a better consistency) be retrieved from the object on the go instead of being set in this object.
    /// <br />- the ancestry of the group (if there's an agent, ancestry will be empty since this element will not be taken into account), this is needed to select the right element in the card holder and navigate through it.
    /// </summary>
    [Serializable]
    public class Breadcrumb
    {
        /// <summary>
        /// Left out of the JSON when no device is selected.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BreadcrumbDevice Device { get; set; }

        /// <summary>
        /// Always serialized, including when null.
        /// </summary>
        public BreadcrumbGroup Group { get; set; }
    }

    /// <summary>
    /// Device state shown in the breadcrumb.
    /// </summary>
    [Serializable]
    public class BreadcrumbDevice
    {
        public Guid AgentIdentifier { get; set; }
        public string Hostname { get; set; }
        public OSFamily OSFamily { get; set; }

        public bool IsOnline { get; set; }
        public bool MqttConnected { get; set; }
        public bool RebootRequired { get; set; }
        public OnOffStatus OnOffStatus { get; set; }
    }

    /// <summary>
    /// A group in the breadcrumb. Its ancestry is ordered so the right card can be selected when
    /// navigating.
    /// </summary>
    [Serializable]
    public class BreadcrumbGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public GroupType Type { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BreadcrumbGroup[] Ancestry { get; set; }
    }
}
