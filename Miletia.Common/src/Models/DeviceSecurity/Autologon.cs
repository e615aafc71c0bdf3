using System;
using System.Collections.Generic;

namespace Miletia.Common.Models.DeviceSecurity
{
    /// <summary>
    /// Automatic logon account and shell of the device.
    /// </summary>
    [Serializable]
    public class Autologon : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public bool AutoAdminLogon { get; set; }

        public string DefaultDomain { get; set; }

        public string DefaultUserName { get; set; }

        public string DefaultPassword { get; set; }

        public bool UpdatePassword { get; set; }

        public string DefaultShell { get; set; }

        public List<string> Users { get; set; }

        public List<string> Administrators { get; set; }
    }
}
