using System;

namespace Miletia.Common.Conformity
{
    /// <summary>
    /// Numbers are explicit and stored; Count is 12 although placed after Sum.
    /// </summary>
    public enum ConformityPropertyType
    {
        ValueFromInventoryList = 0,
        ValueFromInventoryElement = 1,
        Sum = 3,
        Count = 12,
        /// <summary>
        /// Kept for stored data; new rules use conformity template results.
        /// </summary>
        [Obsolete("Use conformity template results instead")]
        MeanResult = 4,
        Groups = 2,
        Incident = 5,
        Tag = 6,
        TagAuto = 7,
        DeviceSecurity = 8,
        ProtectionStatus = 9,
        PatchManagement = 10,
        CustomField = 11
    }
}
