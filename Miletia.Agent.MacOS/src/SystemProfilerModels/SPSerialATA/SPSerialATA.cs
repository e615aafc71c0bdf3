/*
 * Maps the serial ATA section of a system profiler JSON report. Json.NET fills the private fields
 * from the JSON keys named in their attributes, and read-only properties expose the values. Each
 * data-type entry carries an Items array of attached devices. Strings come back trimmed, and a
 * missing or null key stays null.
 */
namespace Miletia.Agent.MacOS.SystemProfilerModels.SPSerialATA
{
    public class SPSerialATADataType
    {
        /// <summary>
        /// The attribute makes Json.NET write straight into the private field, so no public setter
        /// is needed.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("_name")]
        private string _name;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_negotiatedlinkspeed")]
        private string _negotiatedLinkSpeed;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_physical_interconnect")]
        private string _physicalInterconnect;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_portdescription")]
        private string _portDescription;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_portspeed")]
        private string _portSpeed;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_product")]
        private string _product;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_vendor")]
        private string _vendor;

        /// <summary>
        /// Trimming happens on each read, e.g. " SATA " becomes "SATA"; a null field returns null
        /// instead of throwing.
        /// </summary>
        public string Name => _name?.Trim();
        public string NegotiatedLinkSpeed => _negotiatedLinkSpeed?.Trim();
        public string PhysicalInterconnect => _physicalInterconnect?.Trim();
        public string PortDescription => _portDescription?.Trim();
        public string PortSpeed => _portSpeed?.Trim();
        public string Product => _product?.Trim();
        public string Vendor => _vendor?.Trim();

        /// <summary>
        /// Filled from the nested "_items" array; null when the key is absent.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("_items")]
        public SPSerialATAItem[] Items { get; set; }
    }

    // These private fields are set by Json.NET
#pragma warning disable 649
    public class SPSerialATAItem
    {
        [Newtonsoft.Json.JsonPropertyAttribute("_name")]
        private string _name;
        [Newtonsoft.Json.JsonPropertyAttribute("detachable_drive")]
        private string _detachableDrive;
        [Newtonsoft.Json.JsonPropertyAttribute("device_model")]
        private string _deviceModel;
        [Newtonsoft.Json.JsonPropertyAttribute("device_revision")]
        private string _deviceRevision;
        [Newtonsoft.Json.JsonPropertyAttribute("device_serial")]
        private string _deviceSerial;
        [Newtonsoft.Json.JsonPropertyAttribute("spsata_medium_type")]
        private string _mediumType;

        public string Name => _name?.Trim();
        /// <summary>
        /// Exact, untrimmed comparison: "yes" gives true, while "Yes", " yes", "no" or a missing
        /// key give false.
        /// </summary>
        public bool DetachableDrive => _detachableDrive == "yes";
        public string DeviceModel => _deviceModel?.Trim();
        public string DeviceRevision => _deviceRevision?.Trim();
        public string DeviceSerial => _deviceSerial?.Trim();
        public string MediumType => _mediumType?.Trim();
    }
#pragma warning restore 649
}
