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
        MonitoringTemplate = 19,
        System = 22,
        StaticValueString = 23,
        StaticGroup = 24,
        Software = 25,
        Security = 27,
        Notes = 29,
        Network = 30,
        MonitoringRuleValue = 31,
        Inventory = 33,
        Hardware = 34,
        FullName = 35,
        ConformityRule = 39,

        // Names used for the kinds above; same values.
        Group = Groups,
        CUSTOM_FIELD = CustomField,
        Incidents = Incident,

        // Names the conformity dialog, engine, pages and queries use for the stored kinds; same values.
        // A value read on each item of an inventory list (the dialog's Basic, the engine's Conf).
        Basic = ValueFromInventoryList,
        Conf = ValueFromInventoryList,
        // One value read along a path from the agent (the dialog's Agent, the engine's FieldType).
        Agent = ValueFromInventoryElement,
        FieldType = ValueFromInventoryElement,
        MagicComputerField = Sum,
        // A monitoring rule published on the agent or its incidents.
        Monitoring = Incident,
        MonitoringTask = Incident,
        Rule = Incident,
        MultiplesValues = DeviceSecurity,
        SecurityProduct = DeviceSecurity,
        Enum = ProtectionStatus,
        UpdateHistoryEntryPoco = PatchManagement,
        // A custom field, by its id in the rule's Property.
        Property = CustomField,
        CustomTags = CustomField,
        BasicCustomInformation = CustomField
    }
}
