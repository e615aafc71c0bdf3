using System;

namespace Miletia.Common.Models.Monitor
{
    /// <summary>
    /// Result of a tools command.
    /// </summary>
    [Serializable]
    public class ToolsModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }
    }
}
