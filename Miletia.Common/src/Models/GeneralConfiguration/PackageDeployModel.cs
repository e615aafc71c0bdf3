using System;

namespace Miletia.Common.Models.GeneralConfiguration
{
    /// <summary>
    /// Package to deploy, with the result of each of its scripts.
    /// </summary>
    [Serializable]
    public class PackageDeployModel : ModelTransfer
    {

        public bool DontUpdateDataBase { get; set; }

        public bool Reboot { get; set; }

        public bool Notification { get; set; }

        public IModel PreInstallScriptResult { get; set; }

        public IModel MainScriptResult { get; set; }

        public IModel PostInstallScriptResult { get; set; }
    }
}
