/*
 * Holds one environment variable as a VariableName and VariablePath pair, with a PersistantCmd
 * flag and the message fields.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationEnvironmentVariablesModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }

        public String VariableName { get; set; }

        public String VariablePath { get; set; }

        public Boolean PersistantCmd { get; set; }
    }
}
