using System;

namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// Configuration script result.
    /// </summary>
    [Serializable]
    public class ConfigurationScriptModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }
    }
}
