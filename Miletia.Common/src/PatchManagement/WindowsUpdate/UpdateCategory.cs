using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{

    /// <summary>
    /// Defines a known category.
    /// </summary>
    [Serializable]
    public enum UpdateCategory
    {
        /// <summary>
        /// Default update category is unspecified
        /// </summary>
        None = 0,
        /// <summary>
        /// Cumulative and hotfix updates are classified as 'Quality Update'. 
        /// A quality update is one that does not add a new capability to the system but changes existing capability, 
        /// fixes a known situation, applies to a limited deployment scenario or provides specific remedies to the user. 
        /// The Microsoft catalog also classified these updates as 'Cumulative Update' and 'Hotfix Update'. 
        /// These two are sub categories of the 'Quality Update' category. 
        /// These sub-categories are implicit for presentation purposes and not part of the WSUS api.
        /// </summary>
        QualityUpdate = 1,
        /// <summary>
        /// A driver update is a certified driver ready for deployment in an enterprise environment. 
        /// All master updates that are driver-related and third-party updates where an update breaks the system identically to an update package delivered by Microsoft.
        /// </summary>
        DriverUpdate = 2,
        /// <summary>
        /// Microsoft Forefront Definitions
        /// </summary>
        DefinitionUpdate = 3,
        /// <summary>
        /// All other updates (like, security, feature upgrade, management, roll-up). 
        /// This category is similar to Quality Update category but is more versatile and used in various online and offline installable packages. 
        /// Classification and update categories are orthogonal.
        /// </summary>
        OtherUpdate = 4,

        // Names the agent's classifier and the server use for the categories above; same values.
        Unknown = None,
        Critical = QualityUpdate,
        CriticalUpdate = QualityUpdate,
        Driver = DriverUpdate,
        DriversUpdate = DriverUpdate,
        DriverDeployment = DriverUpdate,
        Definition = DefinitionUpdate,
        Optional = OtherUpdate,
        CommonUpdate = OtherUpdate,
        SecurityUpdate = OtherUpdate
    }
}
