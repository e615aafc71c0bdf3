using System;
using Miletia.Common.Models;

namespace Miletia.Common.ConnectionLauncher
{
    /// <summary>
    /// Connection to start, sent by the connection launcher to the agent.
    /// </summary>
    [Serializable]
    public class InfoConnectionLauncher : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }

        public string ConnectionName { get; set; }

        public ConnectionType ConnectionType { get; set; }
    }
}
