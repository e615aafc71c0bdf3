using System;

namespace Miletia.Common.Plugin
{
    /// <summary>
    /// Réponse d exécution d'un plugin
    /// </summary>
    [Serializable]
    public class PluginResult
    {
        /// <summary>
        /// Est ce une erreur
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }
    }
}
