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
        CustomField = 11,

        // Kinds the conformity engine, pages and queries use, numbered after Count.
        Basic = 13,
        Agent = 14,
        Property = 15,
        MultiplesValues = 16,
        Monitoring = 17,
        BasicCustomInformation = 18,
        MonitoringTemplate = 19,
        MonitoringTask = 20,
        UpdateHistoryEntryPoco = 21,
        System = 22,
        StaticValueString = 23,
        StaticGroup = 24,
        Software = 25,
        SecurityProduct = 26,
        Security = 27,
        Rule = 28,
        Notes = 29,
        Network = 30,
        MonitoringRuleValue = 31,
        MagicComputerField = 32,
        Inventory = 33,
        Hardware = 34,
        FullName = 35,
        FieldType = 36,
        Enum = 37,
        CustomTags = 38,
        ConformityRule = 39,
        Conf = 40,

        // Names used for the kinds above; same values.
        Group = Groups,
        CUSTOM_FIELD = CustomField,
        Incidents = Incident
    }
}
