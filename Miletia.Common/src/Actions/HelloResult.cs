using System;

namespace Miletia.Common.Actions
{
    /// <summary>
    /// The manager's reply to the agent's hello: identifier, manager version, pulse frequency, MQTT
    /// endpoints and credentials, and keys.
    /// </summary>
    [Serializable]
    public class HelloResult
    {
        public Guid AgentIdentifier { get; set; }

        public Version ManagerVersion { get; set; }

        public int PulseFrequency { get; set; }

        public string MqttAuthority { get; set; }

        public string MqttAuthorityMqtts { get; set; }

        public string MqttManagerId { get; set; }

        /// <summary>
        /// Marked obsolete without the error flag, so uses still compile with a warning.
        /// </summary>
        [Obsolete]
        public bool IsSucceed { get; set; }

        [Obsolete]
        public bool EndOfSchizophrenia { get; set; }

        /// <summary>
        /// If agent is not enroll or is pending, is the option to asks to the manager to add the device.
        /// </summary>
        public bool ForceAddAgent { get; set; }
        public string ApiKey { get; set; }
        public MqttCredentials MqttCredentials { get; set; }
        public string JwtSecret { get; set; }
        public string P2PConfig { get; set; }
    }

    /// <summary>
    /// Credentials for the MQTT connection. IsPasswordInvalid is carried alongside the user and
    /// password.
    /// </summary>
    [Serializable]
    public class MqttCredentials
    {
        public string User { get; set; }
        public string Password { get; set; }
        public bool IsPasswordInvalid { get; set; }
    }
}
