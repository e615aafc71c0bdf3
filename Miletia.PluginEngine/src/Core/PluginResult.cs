using System;

namespace Miletia.PluginEngine.Core
{
    [Serializable]
    public class PluginResult : Miletia.Common.Plugin.PluginResult
    {
        public string Data { get; set; }

        public ErrorType ErrorType { get; set; }
    }
}
