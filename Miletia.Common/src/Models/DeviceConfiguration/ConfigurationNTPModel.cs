/*
 * Holds NTP settings: an enabled flag, server names in one string, a ForceSync flag and a
 * PersistantCmd flag, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationNTPModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public Boolean NtpEnabled { get; set; }

        public String NtpNames { get; set; }

        public Boolean ForceSync { get; set; }

        public String Message { get; set; }

        public Boolean PersistantCmd { get; set; }
    }
}
