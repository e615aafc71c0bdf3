/*
 * Carries a Hostname string and a UseMac flag beside the message fields; nothing here checks one
 * against the other.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationHostnameModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Hostname { get; set; }

        public Boolean UseMac { get; set; }

        public String Message { get; set; }
    }
}
