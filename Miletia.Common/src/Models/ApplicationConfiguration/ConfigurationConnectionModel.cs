using System;
using System.Collections.Generic;
using Miletia.Common.ConnectionLauncher;

namespace Miletia.Common.Models.ApplicationConfiguration
{
    /// <summary>
    /// One remote connection of the connection launcher.
    /// </summary>
    [Serializable]
    public class ConfigurationConnectionModel : IModelTransfer
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string ConnectionName { get; set; }

        public ConnectionType ConnectionType { get; set; }

        public ActionConnection Action { get; set; }

        public bool AdvancedConfiguration { get; set; }

        public bool FullScreen { get; set; }

        public string HostName { get; set; }

        public string Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }

        public string PathExe { get; set; }

        public bool AutoStart { get; set; }

        public bool ShortcutDesktop { get; set; }

        public bool ShortcutStartMenu { get; set; }

        public bool AutoReconnect { get; set; }

        public bool ReplaceShell { get; set; }

        public string OldShell { get; set; }

        public string Failover { get; set; }

        public string WorkingDirectory { get; set; }

        public string Arguments { get; set; }

        public string Name { get; set; }

        public LoginType LoginType { get; set; }

        public SelfServiceType SelfServiceType { get; set; }

        public bool AuthorizeHttp { get; set; }

        public bool EnablePreLaunch { get; set; }

        public List<FrontStoreItem> Stores { get; set; }

        // The connection's resource file (IModelTransfer), sent with the profile.
        public string Protocol { get; set; }

        public string TargetPath { get; set; }

        public string Path { get; set; }

        public long Size { get; set; }

        public string Hash { get; set; }

        public int RessourceId { get; set; }

        public Guid ResourceGuid { get; set; }

        public bool UseP2P { get; set; }

        public bool OverwriteFile { get; set; }
    }
}
