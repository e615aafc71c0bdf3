using System;

namespace Miletia.Common.Models.Plugin
{
    /// <summary>
    /// A plugin's detailed error: the error with the data the plugin returned beside it.
    /// </summary>
    [Serializable]
    public class PluginModelError : ModelError
    {
        public string Data { get; set; }
    }
}
