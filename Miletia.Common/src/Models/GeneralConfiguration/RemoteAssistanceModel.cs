/*
 * Carries remote-assistance settings: host, port and password as strings, and switches for the
 * server, access and admin passwords, a user prompt and VNC.
 */
using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    [Serializable]
    public class RemoteAssistanceModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Host { get; set; }

        /// <summary>
        /// Kept as text, so no numeric or range check happens in this model.
        /// </summary>
        public string Port { get; set; }

        public string Password { get; set; }

        public string Message { get; set; }

        public bool ServerEnabled { get; set; }
        /// <summary>
        /// Nothing here links AccessPasswordEnable to PasswordAccess or AdminPasswordEnable to
        /// PasswordAdmin; each is set on its own.
        /// </summary>
        public bool AccessPasswordEnable { get; set; }

        public string PasswordAccess { get; set; }
        public bool AdminPasswordEnable { get; set; }

        public string PasswordAdmin { get; set; }
        public bool UserPrompt { get; set; }
        
        public bool EnableVNC { get; set; }
        public bool CanConfigureVNC { get; set; }
    }
}
