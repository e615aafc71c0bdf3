/*
 * Carries one integer IdMode, zero until set, beside the message fields.
 */
using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    [Serializable()]
    public class ConfigurationNetworkModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public Int32 IdMode { get; set; }

        public String Message { get; set; }
    }
}
