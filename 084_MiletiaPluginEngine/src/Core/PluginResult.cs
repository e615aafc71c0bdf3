using System;

namespace Miletia.PluginEngine.Core
{
    [Serializable]
    public class PluginResult
    {
        public bool Error { get; set; }

        public string Data { get; set; }

        public string Message { get; set; }

        public ErrorType ErrorType { get; set; }
    }
}
