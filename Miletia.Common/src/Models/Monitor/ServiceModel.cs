using System;

namespace Miletia.Common.Models.Monitor
{
    /// <summary>
    /// A service of the device.
    /// </summary>
    [Serializable]
    public class ServiceModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string Name { get; set; }

        public string TechnicalName { get; set; }

        public string Description { get; set; }

        public string Path { get; set; }

        public int PID { get; set; }

        public string StartMode { get; set; }

        public bool Started { get; set; }
    }
}
