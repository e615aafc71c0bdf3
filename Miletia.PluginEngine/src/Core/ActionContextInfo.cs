using System;

namespace Miletia.PluginEngine.Core
{
    /// <summary>
    /// What an action method receives: who asked, for which agent and command, and the action's
    /// parameters.
    /// </summary>
    [Serializable]
    public class ActionContextInfo
    {
        public Guid AgentIdentifier { get; set; }

        public Guid CommandIdentifier { get; set; }

        public string Issuer { get; set; }

        public string Parameters { get; set; }
    }
}
