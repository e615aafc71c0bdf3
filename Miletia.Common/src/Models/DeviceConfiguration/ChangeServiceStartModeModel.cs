using System;
using Miletia.Common.NativeModels;

namespace Miletia.Common.Models.DeviceConfiguration
{
    /// <summary>
    /// The start mode of a Windows service, set or reported by the agent.
    /// </summary>
    [Serializable]
    public class ChangeServiceStartModeModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public string ServiceName { get; set; }
        public ServiceStartMode StartMode { get; set; }
    }
}
