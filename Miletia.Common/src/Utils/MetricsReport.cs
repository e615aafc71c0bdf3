/*
 * Holds a snapshot of a manager's state as flat properties for Newtonsoft.Json serialization. It
 * has no behaviour, so callers fill every field before serializing. Date fields are written
 * through the Rfc3339DateTimeConverter, and the two MQTT port fields are left out of the output
 * when they are null.
 */
using Newtonsoft.Json;
using System;
using Miletia.Common.JsonConverters;

namespace Miletia.Common.Utils {
  public class MetricsReport {
    [JsonConverter(typeof(Rfc3339DateTimeConverter))]
    public DateTime ReportDate { get; set; }
    public bool VirtualizedEnvironment { get; set; }

    public Guid ManagerIdentifier { get; set; }
    public string ManagerVersion { get; set; }
    public string ServerNameIndication { get; set; }
    public int UsersQuantity { get; set; }
    public string DatabaseVersion { get; set; }
    public string DatabaseRowsSize { get; set; }
    public string DatabaseLogsSize { get; set; }
    public bool DatabaseCleanEnabled { get; set; }

    public int AgentsWaitingEnrollment { get; set; }
    public int EnrolledDevices { get; set; }
    public string RegistrationLevel { get; set; }
    public int SeatsQuantity { get; set; }
    /// <summary>
    /// This date is nullable, so the converter can receive null here, unlike ReportDate, which
    /// always carries a value.
    /// </summary>
    [JsonConverter(typeof(Rfc3339DateTimeConverter))]
    public DateTime? ExpirationDate { get; set; }

    [JsonConverter(typeof(Rfc3339DateTimeConverter))]
    public DateTime? CertificateExpiration { get; set; }
    public bool? ExportablePrivateKey { get; set; }

    public bool MqttConnected { get; set; }
    public bool MqttIsLocal { get; set; }
    /// <summary>
    /// DefaultValueHandling.Ignore compares against default(ushort?), which is null, so a null port
    /// is omitted, while a port of 0 is still written.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public ushort? MqttSslPort { get; set; }
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public ushort? MqttWssPort { get; set; }

    /// <summary>
    /// These ports lack the Ignore attribute, so how a null is written follows the serializer's own
    /// settings.
    /// </summary>
    public ushort? VncAgentsPort { get; set; }
    public ushort? VncViewersPort { get; set; }
    public bool VncEmbeddedEnabled { get; set; }
    public bool VncAutoUpdateEnabled { get; set; }

    public bool WindowsAutoUpdatesEnabled { get; set; }
    public uint WindowsAutoUpdatesFailures { get; set; }
    public bool LinuxAutoUpdatesEnabled { get; set; }
    public uint LinuxAutoUpdatesFailures { get; set; }

    public uint IdentificationFailuresQuantity { get; set; }
    public uint OrphansQuantity { get; set; }
  }
}
