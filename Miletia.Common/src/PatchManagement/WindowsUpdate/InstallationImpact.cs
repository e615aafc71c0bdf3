using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines whether installing the update has requirements or impacts other than the resources of the client.
    /// </summary>
    [Serializable]
    public enum InstallationImpact
    {
        /// <summary>
        /// The update has no special requirements or impact on people who use systems in the organization.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// The restart options can be specified for the client.
        /// </summary>
        Minor = 1,
        /// <summary>
        /// Installation of the update has special considerations that administrators must take into account.
        /// </summary>
        RequireExclusiveHandling = 2
    }
}
