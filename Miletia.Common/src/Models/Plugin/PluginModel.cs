using System;

namespace Miletia.Common.Models.Plugin
{
    /// <summary>
    /// Action to run in an agent plug-in, and its result.
    /// </summary>
    [Serializable]
    public class PluginModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string PluginAgentName { get; set; }

        public string Name { get; set; }

        public string Action { get; set; }

        public string Parameters { get; set; }

        public string Result { get; set; }
    }
}
