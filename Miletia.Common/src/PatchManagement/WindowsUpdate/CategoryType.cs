using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Defines a known category.
    /// </summary>

    [Serializable]
    public enum CategoryType
    {
        /// <summary>
        /// Updates only apply to specific companies (for example, Dell or Hewlett-Packard). 
        /// The (CategoryID) GUID for this category type is E0789628-CE08-4437-BE74-2495B842F43B.
        /// </summary>
        Company = 0,
        /// <summary>
        /// Updates apply to a family of products (for example, all versions of Windows XP or Windows Vista). 
        /// The (CategoryID) GUID for this category type is 46cc7699-3a06-4eb1-af6a-839d4a2caf48.
        /// </summary>
        ProductFamily = 1,
        /// <summary>
        /// Updates apply to a specific product (for example, Windows XP Service Pack 2, or Microsoft Office 95). 
        /// The (CategoryID) GUID for this category type is 558babb5-5f36-4cd1-b95d-a7bb0ef00f18.
        /// </summary>
        Product = 2,
        /// <summary>
        /// Updates apply to a classification of products (for example, critical updates, service packs, or definition updates).
        /// The (CategoryID) GUID for this category type is 5C9376AB-8CE6-464a-B136-22113DD69801.
        /// </summary>
        UpdateClassification = 3,
        DriverClassification = 4
    }
}
