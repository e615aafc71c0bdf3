/*
 * Builds the catalogue of properties that a compliance rule can test on an agent, and turns stored
 * rule data back into display text. GetPropertiesForAllTypesOfInventoryDatas walks every tab and
 * every sub-category enum. For each pair it gives a fresh dialog with an empty property list to
 * the matching builder, and the builder adds entries through
 * CreateNewConformityPropertyCreationJson. That factory takes each entry's dotted Type path from
 * reflection over lambda expressions, and takes its comparators and units from the unit type.
 * Other helpers map stored rules to localization keys, descriptions and item names, and group
 * agents by a property's current value. The static tag-key set is the only shared state, and
 * custom-field checks open their own DAO contexts on each call.
 */
using Miletia.Common.Agent.Groups;
using Miletia.Common.Conformity;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Conformity;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Conformity;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using NHibernate.Mapping.ByCode;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Manager.Conformity
{
    /// <summary>
    /// Every member is static, so callers never need an instance. The tag-key set is private and
    /// the code here only reads it, so concurrent callers share nothing that changes.
    /// </summary>
    public class ConformityUtils
    {
        #region Variables/Constantes

        /// <summary>
        /// Localization keys of the ten user tags and auto tags whose display name an administrator
        /// can rename. GetTagPropertyName only looks up a friendly name for keys in this set; any
        /// other key returns null, so the caller falls back to its generic description.
        /// </summary>
        private static readonly ISet<string> CustomizableTagProperties = new HashSet<string>
        {
            "QueryAgent_Tag1",
            "QueryAgent_Tag2",
            "QueryAgent_Tag3",
            "QueryAgent_Tag4",
            "QueryAgent_Tag5",
            "QueryAgent_TagAuto1",
            "QueryAgent_TagAuto2",
            "QueryAgent_TagAuto3",
            "QueryAgent_TagAuto4",
            "QueryAgent_TagAuto5",
        };

        #endregion

        #region Conformity

        /// <summary>
        /// Each custom-field property is registered with no PropertyInfo, so
        /// CreateNewConformityPropertyCreationJson uses one of these keys as its Type as well as
        /// its Name. A saved rule matches one of these properties through that key, so renaming a
        /// constant breaks the link with rules already stored.
        /// </summary>
        public const string CustomFieldDateLocalization = "Custom_Field_Compliance_Date";

        /// <summary>
        /// Text custom fields use the MultipleFormats unit further down, so their entry has an
        /// empty comparator list and offers text, numeric, version and date units.
        /// </summary>
        public const string CustomFieldTextLocalization = "Custom_Field_Compliance_Text";

        /// <summary>
        /// Boolean custom fields use the Boolean unit. That gives the Equal and Different
        /// comparators, and Text is the only unit offered, so the value is entered as text.
        /// </summary>
        public const string CustomFieldBoolLocalization = "Custom_Field_Compliance_Bool";

        /// <summary>
        /// Number custom fields use the Numeric unit. That gives all seven ordering and range
        /// comparators, and offers Numeric first and Text second.
        /// </summary>
        public const string CustomFieldNumberLocalization = "Custom_Field_Compliance_Number";

        /// <summary>
        /// File custom fields use the Text unit, so a rule can only test them for equal or
        /// different.
        /// </summary>
        public const string CustomFieldFileLocalization = "Custom_Field_Compliance_File";

        /// <summary>
        /// Email custom fields share the MultipleFormats unit with text fields, so both get the
        /// same empty comparator list and the same four units.
        /// </summary>
        public const string CustomFieldEmailLocalization = "Custom_Field_Compliance_Email";

        /// <summary>
        /// Fills dialogData with the rule properties of one card or disk inventory table and sets
        /// its title keys. The caller must have set dialogData.Properties to a list first. A
        /// category with no case leaves the dialog empty and without a Name.
        /// </summary>
        public static void GetPropertyDialogCardAndDisksConfiguration(TypeOfCardsAndDisksProperty typeOfCardsAndDisksProperty,
            ConformityCreationWebDialog dialogData)
        {
            // Each case makes a throwaway instance only so the lambdas have a member to point at.
            // GetPropertyName reads the lambda as an expression tree and never runs it, so the
            // instance's field values play no part. An enum value without a case adds nothing and
            // sets no keys.
            switch (typeOfCardsAndDisksProperty)
            {
                // Only NetworkPoco takes its path from AgentPoco instead of InventoryPoco (see
                // LoadTypeFromTargetTypeAndProperty), so these Types start with the agent prefix.
                case TypeOfCardsAndDisksProperty.Network:
                    // Because this is NetworkPoco, LoadTypeFromTargetTypeAndProperty looks for a
                    // NetworkPoco or IList<NetworkPoco> property on AgentPoco instead of on
                    // InventoryPoco.
                    NetworkPoco network = new NetworkPoco();
                    // The same Type object goes to every entry in this case, so all network
                    // entries share one path prefix and differ only by their field name.
                    Type typeNetwork = typeof(NetworkPoco);
                    // With the Text unit this entry gets exactly two comparators, Equal and
                    // Different, and one unit, Text. The path ends in ".MacAddress" because
                    // GetPropertyName returns the member name from the lambda.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.MacAddress)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_MacAddress",
                            ConformityUnitType.Text));
                    // The one property flagged true in each dialog is its identifying value, here
                    // the adapter name. Other dialogs flag one property the same way.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.AdapterName)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_AdapterName",
                            ConformityUnitType.Text,
                            true));
                    // Dhcp is registered with the Text unit, so rules on it are limited to Equal
                    // and Different, like the other text entries here.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.Dhcp)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_Dhcp",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.Dns)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_Dns",
                            ConformityUnitType.Text));
                    // DnsAuto and DnsSecondary are separate entries with different member names.
                    // Their Type paths differ, which keeps each pair of Type and PropertyType
                    // unique within the dialog.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.DnsAuto)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_DnsAuto",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.DnsSecondary)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_DnsSecondary",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.Domain)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_Domain",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.Gateway)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_Gateway",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.IpStatus)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_IpStatus",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.Netmask)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_Netmask",
                            ConformityUnitType.Text));
                    // The name key here has the QueryAgent_ prefix while its neighbours use
                    // QueryNetwork_. GetCustomValueLocalization returns this key unchanged when
                    // asked for the property name.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.NetworkAddress)),
                            ConformityPropertyType.Basic,
                            "QueryAgent_NetworkAddress",
                            ConformityUnitType.Text));
                    // SettingId is a plain Text entry. Only AdapterName carries the identifying
                    // flag in this dialog.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.SettingId)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_SettingId",
                            ConformityUnitType.Text));
                    // The Numeric unit gives seven comparators in this order: GreaterEqual,
                    // LessEqual, Between (Range), Equal, Different, Greater, Less. It offers
                    // Numeric first and Text second.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeNetwork,
                            typeNetwork.GetProperty(GetPropertyName(() => network.Speed)),
                            ConformityPropertyType.Basic,
                            "QueryNetwork_Speed",
                            ConformityUnitType.Numeric));
                    // Name and RadioButtonLocalization are localization keys. The full catalogue
                    // is sorted on Name, so changing a key here can change the order of the
                    // dialogs.
                    dialogData.Name = "Inventory_GetInfo_GridCol_Network_Title";
                    dialogData.RadioButtonLocalization = "QueryNetwork_RadioButton";
                    break;
                // A disk dialog holds eight entries, and two of them point at the same Size field.
                case TypeOfCardsAndDisksProperty.Disk:
                    // As in the other cases, the new instance only anchors the lambdas.
                    // DriveDiskPoco is looked up under InventoryPoco to build the path prefix.
                    DriveDiskPoco disk = new DriveDiskPoco();
                    Type typeDisk = typeof(DriveDiskPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Manufacturer)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksManufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Model)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksModel",
                            ConformityUnitType.Text,
                            true));
                    // FixedDataGB offers GB first, then MB and TB. With this unit the comparator
                    // list is the numeric one, with Between mapped to Range.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Size)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksSize",
                            ConformityUnitType.FixedDataGB));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Description)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksDescription",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Type)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksType",
                            ConformityUnitType.Text));
                    // GetPropertyName returns "Name" here, so the path ends in ".Name". That is
                    // unrelated to the dialog's Name key, which is set at the end of the case.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Name)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksName",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Status)),
                            ConformityPropertyType.Basic,
                            "QueryStorage_DisksStatus",
                            ConformityUnitType.Text));
                    // Same PropertyInfo as the Basic disk size above, so both entries get the same
                    // Type. Only the Sum PropertyType tells them apart, and
                    // GetCustomValueLocalization needs that difference to find a single match.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeDisk,
                            typeDisk.GetProperty(GetPropertyName(() => disk.Size)),
                            ConformityPropertyType.Sum,
                            "QueryStorage_DisksTotalSize",
                            ConformityUnitType.FixedDataGB));
                    dialogData.Name = "Inventory_GetInfo_GridCol_Disk_Title";
                    dialogData.RadioButtonLocalization = "QueryStorage_DisksModel_RadioButton";
                    break;
                // A partition dialog mixes GB sizes, text fields and one Enum-typed entry. Letter
                // is its identifying value.
                case TypeOfCardsAndDisksProperty.Partition:
                    DrivePartitionPoco partition = new DrivePartitionPoco();
                    Type typePartition = typeof(DrivePartitionPoco);
                    // This case sets Name before adding properties. Order has no effect here,
                    // because nothing reads Name while the properties are built.
                    dialogData.Name = "Inventory_GetInfo_GridCol_Partitions_Title";
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.FileSystem)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPartitions_FileSystem",
                            ConformityUnitType.Text));
                    // Free and Size both use FixedDataGB, so each offers GB, MB and TB along with
                    // the seven numeric comparators.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.Free)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPartitions_Free",
                            ConformityUnitType.FixedDataGB));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.Letter)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPartitions_Letter",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.Size)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPartitions_Size",
                            ConformityUnitType.FixedDataGB));
                    // partition.Type is a member named Type. It only becomes the last segment of
                    // the path and does not touch the entry's own Type property.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.Type)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPartitions_Type",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.VolumeName)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPartitions_VolumeName",
                            ConformityUnitType.Text));
                    // Enum properties have their values stored in Type as "path;..." strings.
                    // GetCustomValueLocalization keeps only the part before the first ';' when it
                    // matches them.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePartition,
                            typePartition.GetProperty(GetPropertyName(() => partition.ProtectionStatus)),
                            ConformityPropertyType.Enum,
                            "QueryConformityPartitions_ProtectionStatus",
                            ConformityUnitType.Text));
                    dialogData.RadioButtonLocalization = "InventoryStoragePartitions_Radiobutton";
                    break;
                // A memory dialog has three entries: the size of each module, the identifying
                // module type, and a summed total size.
                case TypeOfCardsAndDisksProperty.Memory:
                    CardMemoryPoco memory = new CardMemoryPoco();
                    Type typeMemory = typeof(CardMemoryPoco);
                    // Per-module size with PropertyType Basic. The total further down reuses this
                    // PropertyInfo with PropertyType Sum.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMemory,
                            typeMemory.GetProperty(GetPropertyName(() => memory.Size)),
                            ConformityPropertyType.Basic,
                            "QueryMemories_Size",
                            ConformityUnitType.FixedDataGB));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMemory,
                            typeMemory.GetProperty(GetPropertyName(() => memory.Type)),
                            ConformityPropertyType.Basic,
                            "QueryMemories_Type",
                            ConformityUnitType.Text,
                            true));
                    // Total across all memory modules. It shares its Type with the Basic size
                    // entry and is told apart only by ConformityPropertyType.Sum.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMemory,
                            typeMemory.GetProperty(GetPropertyName(() => memory.Size)),
                            ConformityPropertyType.Sum,
                            "QueryMemories_TotalSize",
                            ConformityUnitType.FixedDataGB));
                    dialogData.Name = "Inventory_GetInfo_GridCol_Memories_Title";
                    dialogData.RadioButtonLocalization = "QueryMemories_RadioButton";
                    break;
                // A video dialog has five entries. Chipset is the identifying value, and
                // MemoryQuantity is the only entry with a unit other than Text.
                case TypeOfCardsAndDisksProperty.Video:
                    CardVideoPoco video = new CardVideoPoco();
                    Type typeVideo = typeof(CardVideoPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeVideo,
                            typeVideo.GetProperty(GetPropertyName(() => video.Chipset)),
                            ConformityPropertyType.Basic,
                            "QueryConformityVideos_Chipset",
                            ConformityUnitType.Text,
                            true));
                    // Video memory is in MB, so the unit list offers MB and GB. The other size
                    // properties are in GB.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeVideo,
                            typeVideo.GetProperty(GetPropertyName(() => video.MemoryQuantity)),
                            ConformityPropertyType.Basic,
                            "QueryConformityVideos_MemoryQuantity",
                            ConformityUnitType.FixedDataMB));
                    // Resolution is a Text entry, so only Equal and Different are offered, even
                    // where the stored value looks numeric.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeVideo,
                            typeVideo.GetProperty(GetPropertyName(() => video.Resolution)),
                            ConformityPropertyType.Basic,
                            "QueryConformityVideos_Resolution",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeVideo,
                            typeVideo.GetProperty(GetPropertyName(() => video.Model)),
                            ConformityPropertyType.Basic,
                            "QueryVideoCard_Model",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeVideo,
                            typeVideo.GetProperty(GetPropertyName(() => video.Serial)),
                            ConformityPropertyType.Basic,
                            "QueryVideoCard_Serial",
                            ConformityUnitType.Text));
                    // The title key decides where this dialog lands when the final list is sorted
                    // by Name.
                    dialogData.Name = "Inventory_GetInfo_GridCol_VideoCard_Title";
                    dialogData.RadioButtonLocalization = "QueryVideoCard_RadioButton";
                    break;
            }
        }

        /// <summary>
        /// Returns a sort rank for a tab, boxed as object: 1 hardware, 2 software/OS, 3 cards and
        /// disks, 4 peripherals, 5 manager configuration, 6 installed updates. Any tab with no
        /// case, Devices included, gets 0 and sorts first.
        /// </summary>
        public static object OrderInventoryTypeForConformity(TypeOfConformityPropertyTab key)
        {
            // Starts at 0, so any tab without a case below, Devices included, keeps the lowest
            // rank.
            int entityEnumOrder = 0;
            // Each case sets a fixed rank. Ranks do not follow the enum's numeric values: UI gets
            // 3 and ManagerConfiguration gets 5, whatever their declared order.
            switch (key)
            {
                case TypeOfConformityPropertyTab.ManagerConfiguration:
                    entityEnumOrder = 5;
                    break;

                case TypeOfConformityPropertyTab.UI:
                    entityEnumOrder = 3;
                    break;

                case TypeOfConformityPropertyTab.Peripheral:
                    entityEnumOrder = 4;
                    break;

                case TypeOfConformityPropertyTab.HardwareBase:
                    entityEnumOrder = 1;
                    break;

                case TypeOfConformityPropertyTab.PatchManagementInstalledUpdates:
                    entityEnumOrder = 6;
                    break;

                case TypeOfConformityPropertyTab.SoftwareAndOS:
                    entityEnumOrder = 2;
                    break;
            }

            // The int is boxed to object on return. The default comparer still orders these
            // values, because every returned value is a boxed int and int implements IComparable.
            return entityEnumOrder;
        }

        /// <summary>
        /// Finds the localization key to show for a stored rule property. It searches every dialog
        /// for a property with the same Type and PropertyType. When isInventoryType is true it
        /// returns the property's own name key; otherwise it returns the dialog's radio-button key,
        /// or the dialog name if that key is empty. Returns an empty string when nothing matches.
        /// </summary>
        public static string GetCustomValueLocalization(ConformityPropertyPoco property,
            IList<ConformityCreationWebDialog> conformityCreationWebDialog, bool isInventoryType)
        {
            // Stays empty when no dialog holds a matching entry, so callers get "" rather than
            // null in that case.
            string customValueResult = string.Empty;

            // Enumeration rules store extra values after ';'. Only the leading path takes part in
            // the match, e.g. "Inventory.Partitions.ProtectionStatus;2" is matched as
            // "Inventory.Partitions.ProtectionStatus".
            string typeToFind = property.ValueType == ConformityValueType.Enumeration ? property.Type.Split(';')[0] : property.Type;

            // Every dialog is scanned, so the cost grows with the total number of entries in the
            // catalogue. The caller passes in the list, usually the one built by
            // GetPropertiesForAllTypesOfInventoryDatas.
            foreach (ConformityCreationWebDialog dialog in conformityCreationWebDialog)
            {
                // SingleOrDefault throws if one dialog holds two properties with the same Type and
                // PropertyType. So within a dialog, every pair of Type and PropertyType must stay
                // unique.
                ConformityPropertyCreationJson propertyName =
                    dialog.Properties.SingleOrDefault(
                        x => typeToFind == x.Type && x.PropertyType == property.PropertyType);

                // The loop does not stop at the first hit. If several dialogs match, the last one
                // in the list decides the result.
                if (propertyName != null)
                {
                    // The flag picks between the entry's own name key and a dialog-level key. The
                    // same stored rule can therefore show a field label or a table label.
                    if (isInventoryType)
                    {
                        customValueResult = propertyName.Name;
                    }
                    else
                    {
                        // Dialogs with no radio-button key fall back to their Name. For example, a
                        // rule on the BIOS serial with isInventoryType false gets
                        // "QueryConformity_Bios", since the BIOS dialog sets only a Name.
                        customValueResult = !string.IsNullOrEmpty(dialog.RadioButtonLocalization)
                            ? dialog.RadioButtonLocalization
                            : dialog.Name;
                    }
                }
            }

            // On duplicates across dialogs, this value comes from the last matching dialog in list
            // order, which is the Name-sorted order when the list comes from
            // GetPropertiesForAllTypesOfInventoryDatas.
            return customValueResult;
        }

        /// <summary>
        /// Builds the manager-configuration dialogs: groups, monitoring rules, custom fields and
        /// tags. It opens its own read-only DAO context for the custom-field checks, so each call
        /// costs a database round trip even for categories that never query it.
        /// </summary>
        public static void GetPropertyDialogManagerConfiguration(
            TypeOfManagerConfigurationProperty managerCategory,
            ConformityCreationWebDialog dialogData)
        {
            // The using block disposes the context when the switch ends, including when a
            // repository call throws partway through the custom-field checks.
            using (IDaoContext context = DaoContext.Create(true))
            {
                // The repository is created for every category, but only the CustomField case
                // calls it. The Groups, MonitoringAndIncident and Tag cases leave it untouched.
                DaoCustomField repoCustomField = context.Create<DaoCustomField>();

                // An enum value without a case leaves the dialog with no properties and no Name.
                // It is still added by the caller, unless CheckIfPropertyCanBeLoaded rejects it.
                switch (managerCategory)
                {
                    // Groups has one entry with PropertyType Group and the Text unit, so Equal and
                    // Different are the only comparators.
                    case TypeOfManagerConfigurationProperty.Groups:
                        // GroupManual is the type searched for under InventoryPoco. If no property
                        // of that type or an IList of it exists, the path becomes
                        // "GroupManual.Group".
                        Type manualGroupTypeConfiguration = typeof(GroupManual);
                        Type typeAgentGroupConfiguration = typeof(AgentPoco);
                        // The variable is left null on purpose. GetPropertyName only reads the
                        // expression tree and never evaluates it, so no instance is needed.
                        AgentPoco agentGroup = null;
                        // The target type is GroupManual, but the PropertyInfo comes from
                        // AgentPoco. The path is therefore looked up from GroupManual, and the
                        // property name comes from AgentPoco.
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                manualGroupTypeConfiguration,
                                typeAgentGroupConfiguration.GetProperty(GetPropertyName(() => agentGroup.Group)),
                                ConformityPropertyType.Group,
                                "QueryConformityGroups",
                                ConformityUnitType.Text));
                        // No radio-button key is set, so GetCustomValueLocalization with
                        // isInventoryType false returns "QueryAgent_Groups" for group rules.
                        dialogData.Name = "QueryAgent_Groups";
                        break;
                    // Monitoring has one entry whose unit, MonitoringRuleCommand, gives
                    // publication and incident comparators instead of value comparisons.
                    case TypeOfManagerConfigurationProperty.MonitoringAndIncident:
                        Type typeMonitoring = typeof(IncidentManagementPoco);
                        // Left null, as in the Groups case, because only the expression tree of
                        // the lambda is inspected.
                        IncidentManagementPoco incident = null;
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                typeMonitoring,
                                typeMonitoring.GetProperty(GetPropertyName(() => incident.MonitoringRule)),
                                ConformityPropertyType.Monitoring,
                                "QueryConformityMonitoringRules",
                                ConformityUnitType.MonitoringRuleCommand));
                        // The dialog Name is the same key as the unit's only display name in
                        // LoadUnitTypesFromOneType.
                        dialogData.Name = "MonitoringRuleCommand";
                        break;
                    // Entries appear in a fixed order: boolean, date, file, number, text, email.
                    // Each appears only if its check below returns true.
                    case TypeOfManagerConfigurationProperty.CustomField:
                        // This type is passed to every custom-field entry but never reaches the
                        // path. The PropertyInfo is null, so LoadTypeFromTargetTypeAndProperty
                        // returns an empty string before it looks at the type.
                        Type typeCustomFieldConfiguration = typeof(CustomFieldPoco);

                        // One entry per custom-field data type, added only if at least one custom
                        // field of that type exists. Each check is a separate query.
                        if (repoCustomField.HasCustomFieldFromType(CustomFieldType.BooleanType))
                        {
                            // No PropertyInfo is passed, so the Type falls back to the
                            // localization constant. That constant is how custom-field rules are
                            // matched later.
                            dialogData.Properties.Add(
                                CreateNewConformityPropertyCreationJson(
                                    typeCustomFieldConfiguration,
                                    null,
                                    ConformityPropertyType.Property,
                                    CustomFieldBoolLocalization,
                                    ConformityUnitType.Boolean));
                        }

                        // The Date unit gives seven comparators, with Between mapped to RangeDate,
                        // and offers only the Date unit.
                        if (repoCustomField.HasCustomFieldFromType(CustomFieldType.DateType))
                        {
                            dialogData.Properties.Add(
                                CreateNewConformityPropertyCreationJson(
                                    typeCustomFieldConfiguration,
                                    null,
                                    ConformityPropertyType.Property,
                                    CustomFieldDateLocalization,
                                    ConformityUnitType.Date));
                        }

                        // File fields are compared as text, so only equality or difference of the
                        // stored value can be tested.
                        if (repoCustomField.HasCustomFieldFromType(CustomFieldType.FileType))
                        {
                            dialogData.Properties.Add(
                                CreateNewConformityPropertyCreationJson(
                                    typeCustomFieldConfiguration,
                                    null,
                                    ConformityPropertyType.Property,
                                    CustomFieldFileLocalization,
                                    ConformityUnitType.Text));
                        }

                        // Number fields get the full numeric comparator set and can also be
                        // compared as text through the second unit.
                        if (repoCustomField.HasCustomFieldFromType(CustomFieldType.NumberType))
                        {
                            dialogData.Properties.Add(
                                CreateNewConformityPropertyCreationJson(
                                    typeCustomFieldConfiguration,
                                    null,
                                    ConformityPropertyType.Property,
                                    CustomFieldNumberLocalization,
                                    ConformityUnitType.Numeric));
                        }

                        // Text and email fields use MultipleFormats, which has no comparator case
                        // and gets an empty comparator list. Its unit list offers text, numeric,
                        // version and date.
                        if (repoCustomField.HasCustomFieldFromType(CustomFieldType.TextType))
                        {
                            // The entry's Type becomes "Custom_Field_Compliance_Text" through the
                            // empty-path fallback in CreateNewConformityPropertyCreationJson.
                            dialogData.Properties.Add(
                                CreateNewConformityPropertyCreationJson(
                                    typeCustomFieldConfiguration,
                                    null,
                                    ConformityPropertyType.Property,
                                    CustomFieldTextLocalization,
                                    ConformityUnitType.MultipleFormats));
                        }

                        if (repoCustomField.HasCustomFieldFromType(CustomFieldType.Email))
                        {
                            // Email and text entries share a unit but have different name keys.
                            // Their fallback Types differ, so both can sit in the same dialog
                            // without breaking the uniqueness of Type and PropertyType.
                            dialogData.Properties.Add(
                                CreateNewConformityPropertyCreationJson(
                                    typeCustomFieldConfiguration,
                                    null,
                                    ConformityPropertyType.Property,
                                    CustomFieldEmailLocalization,
                                    ConformityUnitType.MultipleFormats));
                        }

                        // Degraded radio-button mode is set for custom fields and installed
                        // applications only.
                        dialogData.RadioButtonDegraded = true;
                        // Name and radio-button key hold the same key here.
                        // GetCustomValueLocalization therefore returns "Custom_Field_Compliance"
                        // for every custom-field rule when isInventoryType is false.
                        dialogData.Name = "Custom_Field_Compliance";
                        dialogData.RadioButtonLocalization = "Custom_Field_Compliance";
                        break;
                    // The tag dialog holds fifteen entries: five user tags, five auto tags and
                    // five auto-tag commands. Each reads a different AgentPoco member.
                    case TypeOfManagerConfigurationProperty.Tag:
                        // The PropertyInfo comes from AgentPoco and the path lookup uses
                        // CustomTags, the same split as in the Groups case.
                        Type typeTagTypeConfiguration = typeof(AgentPoco);
                        Type tagTypeConfiguration = typeof(CustomTags);
                        // Null on purpose, as in the Groups case. None of these lambdas is ever
                        // invoked.
                        AgentPoco agent = null;
                        // Tags use CustomTags as the target type. If InventoryPoco exposes no
                        // property of that type, the Type becomes "CustomTags.<property>", e.g.
                        // "CustomTags.Tag1".
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.Tag1)),
                                ConformityPropertyType.Tag,
                                "QueryAgent_Tag1",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.Tag2)),
                                ConformityPropertyType.Tag,
                                "QueryAgent_Tag2",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.Tag3)),
                                ConformityPropertyType.Tag,
                                "QueryAgent_Tag3",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.Tag4)),
                                ConformityPropertyType.Tag,
                                "QueryAgent_Tag4",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.Tag5)),
                                ConformityPropertyType.Tag,
                                "QueryAgent_Tag5",
                                ConformityUnitType.MultipleFormats));
                        // Auto tags use PropertyType TagAuto, while the five user tags above use
                        // Tag. Code that filters by PropertyType sees the two groups as separate.
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto1)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto1",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto2)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto2",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto3)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto3",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto4)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto4",
                                ConformityUnitType.MultipleFormats));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto5)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto5",
                                ConformityUnitType.MultipleFormats));
                        // The auto-tag command entries are text, while the tag values themselves
                        // allow several formats. GetTagPropertyName turns these keys into
                        // "<friendly tag name> command" labels.
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto1Command)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto1Command",
                                ConformityUnitType.Text));
                        // Each command entry's key, such as "QueryAgent_TagAuto2Command", is not
                        // in CustomizableTagProperties itself. GetTagPropertyName strips "Command"
                        // to find the tag's friendly name.
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto2Command)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto2Command",
                                ConformityUnitType.Text));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto3Command)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto3Command",
                                ConformityUnitType.Text));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto4Command)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto4Command",
                                ConformityUnitType.Text));
                        dialogData.Properties.Add(
                            CreateNewConformityPropertyCreationJson(
                                tagTypeConfiguration,
                                typeTagTypeConfiguration.GetProperty(GetPropertyName(() => agent.TagAuto5Command)),
                                ConformityPropertyType.TagAuto,
                                "QueryAgent_TagAuto5Command",
                                ConformityUnitType.Text));
                        // No radio-button key is set, so rules on any tag resolve to this
                        // administration menu key when isInventoryType is false.
                        dialogData.Name = "MenuManagerLeftPanel_Administration_ConfigurationTagInventory";
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the peripheral dialogs: monitor, pointing device, keyboard, printer, sound. Sound
        /// has no radio-button key and no identifying property.
        /// </summary>
        public static void GetPropertyDialogDeviceConfiguration(TypeOfPeripheralProperty deviceCategory,
            ConformityCreationWebDialog dialogData)
        {
            // One case per peripheral category. The Basic entries follow the same pattern as the
            // card and disk dialogs, with one identifying value per dialog except Sound.
            switch (deviceCategory)
            {
                // A monitor dialog has three entries. Description is the identifying value, and
                // BuildDate is the only date.
                case TypeOfPeripheralProperty.Monitor:
                    DeviceMonitorPoco monitor = new DeviceMonitorPoco();
                    Type typeMonitor = typeof(DeviceMonitorPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMonitor,
                            typeMonitor.GetProperty(GetPropertyName(() => monitor.MonitorType)),
                            ConformityPropertyType.Basic,
                            "QueryMonitorDevice_MonitorType",
                            ConformityUnitType.Text));
                    // The Date unit gives GreaterEqual, LessEqual, Greater, Less, Between
                    // (RangeDate), Equal and Different in that order, with a single Date unit.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMonitor,
                            typeMonitor.GetProperty(GetPropertyName(() => monitor.BuildDate)),
                            ConformityPropertyType.Basic,
                            "QueryMonitorDevice_BuildDate",
                            ConformityUnitType.Date));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMonitor,
                            typeMonitor.GetProperty(GetPropertyName(() => monitor.Description)),
                            ConformityPropertyType.Basic,
                            "QueryMonitorDevice_Description",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Name = "Inventory_GetInfo_GridCol_Monitor_Title";
                    dialogData.RadioButtonLocalization = "QueryMonitorDevice_RadioButton";
                    break;

                // A pointing-device dialog has five text entries. Only Model, not Description, is
                // flagged as identifying.
                case TypeOfPeripheralProperty.Pointing:
                    DevicePointingPoco pointer = new DevicePointingPoco();
                    Type typePointer = typeof(DevicePointingPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePointer,
                            typePointer.GetProperty(GetPropertyName(() => pointer.Description)),
                            ConformityPropertyType.Basic,
                            "Querypointer_Description",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePointer,
                            typePointer.GetProperty(GetPropertyName(() => pointer.Type)),
                            ConformityPropertyType.Basic,
                            "Querypointer_Type",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePointer,
                            typePointer.GetProperty(GetPropertyName(() => pointer.Interface)),
                            ConformityPropertyType.Basic,
                            "Querypointer_Interface",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePointer,
                            typePointer.GetProperty(GetPropertyName(() => pointer.Manufacturer)),
                            ConformityPropertyType.Basic,
                            "Querypointer_Manufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePointer,
                            typePointer.GetProperty(GetPropertyName(() => pointer.Model)),
                            ConformityPropertyType.Basic,
                            "Querypointer_Model",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Name = "Inventory_GetInfo_GridCol_PointingDevice_Title";
                    dialogData.RadioButtonLocalization = "Querypointer_RadioButton";
                    break;

                // A keyboard dialog has three text entries, and Description is the identifying
                // value.
                case TypeOfPeripheralProperty.Keyboard:
                    DeviceKeyboardPoco keyboard = new DeviceKeyboardPoco();
                    Type typeKeyboard = typeof(DeviceKeyboardPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeKeyboard,
                            typeKeyboard.GetProperty(GetPropertyName(() => keyboard.Description)),
                            ConformityPropertyType.Basic,
                            "Querykeyboard_Description",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeKeyboard,
                            typeKeyboard.GetProperty(GetPropertyName(() => keyboard.Type)),
                            ConformityPropertyType.Basic,
                            "Querykeyboard_Type",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeKeyboard,
                            typeKeyboard.GetProperty(GetPropertyName(() => keyboard.Caption)),
                            ConformityPropertyType.Basic,
                            "Querykeyboard_Caption",
                            ConformityUnitType.Text));
                    dialogData.Name = "Inventory_GetInfo_GridCol_Keyboard_Title";
                    dialogData.RadioButtonLocalization = "Querykeyboard_RadioButton";
                    break;
                // A printer dialog has four text entries, and Model is the identifying value.
                case TypeOfPeripheralProperty.Printer:
                    DevicePrinterPoco printer = new DevicePrinterPoco();
                    Type typePrinter = typeof(DevicePrinterPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePrinter,
                            typePrinter.GetProperty(GetPropertyName(() => printer.Driver)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPrinters_Driver",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePrinter,
                            typePrinter.GetProperty(GetPropertyName(() => printer.Port)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPrinters_Port",
                            ConformityUnitType.Text));
                    // Ready is offered as Text, so rules can only test it for equal or different.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePrinter,
                            typePrinter.GetProperty(GetPropertyName(() => printer.Ready)),
                            ConformityPropertyType.Basic,
                            "QueryConformityPrinters_Ready",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typePrinter,
                            typePrinter.GetProperty(GetPropertyName(() => printer.Model)),
                            ConformityPropertyType.Basic,
                            "QueryPrinter_Model",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Name = "Inventory_GetInfo_GridCol_Printer_Title";
                    dialogData.RadioButtonLocalization = "QueryPrinter_RadioButton";
                    break;
                // CardSoundPoco is searched under InventoryPoco like the other types, so only the
                // PropertyType differs from the other peripherals.
                case TypeOfPeripheralProperty.Sound:
                    CardSoundPoco sound = new CardSoundPoco();
                    Type typeSound = typeof(CardSoundPoco);
                    // Sound properties use the Agent property type, not Basic like the other
                    // peripherals.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSound,
                            typeSound.GetProperty(GetPropertyName(() => sound.Manufacturer)),
                            ConformityPropertyType.Agent,
                            "QuerySound_Manufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSound,
                            typeSound.GetProperty(GetPropertyName(() => sound.Model)),
                            ConformityPropertyType.Agent,
                            "QuerySound_Model",
                            ConformityUnitType.Text));
                    // No radio-button key is set, so GetCustomValueLocalization returns this title
                    // key for sound rules when isInventoryType is false.
                    dialogData.Name = "Inventory_GetInfo_GridCol_SoundDevice_Title";
                    break;
            }
        }

        /// <summary>
        /// Builds the software and OS dialogs. Operating system, device security and
        /// reboot-required have no radio-button key and no identifying property.
        /// </summary>
        public static void GetPropertyDialogSoftware(TypeOfSoftwareAndOsProperty softCategory,
            ConformityCreationWebDialog dialogData)
        {
            // One case per software category. Only installed applications form a multi-row table
            // with an identifying value and a radio-button key.
            switch (softCategory)
            {
                // An installed-application dialog has five entries. Name is the identifying value,
                // and Version uses the Version unit so versions can be ordered.
                case TypeOfSoftwareAndOsProperty.ApplicationsInstalled:
                    ApplicationInstalledPoco appInstalled = new ApplicationInstalledPoco();
                    Type typeApp = typeof(ApplicationInstalledPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeApp,
                            typeApp.GetProperty(GetPropertyName(() => appInstalled.InstallDate)),
                            ConformityPropertyType.Basic,
                            "QueryApplicationsInstalled_InstallDate",
                            ConformityUnitType.Date));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeApp,
                            typeApp.GetProperty(GetPropertyName(() => appInstalled.Description)),
                            ConformityPropertyType.Basic,
                            "QueryApplicationsInstalled_Description",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeApp,
                            typeApp.GetProperty(GetPropertyName(() => appInstalled.Name)),
                            ConformityPropertyType.Basic,
                            "QueryApplicationsInstalled_Name",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeApp,
                            typeApp.GetProperty(GetPropertyName(() => appInstalled.Publisher)),
                            ConformityPropertyType.Basic,
                            "QueryApplicationsInstalled_Publisher",
                            ConformityUnitType.Text));
                    // The Version unit gives the seven ordering and range comparators and offers
                    // Version first, with Text as the alternative.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeApp,
                            typeApp.GetProperty(GetPropertyName(() => appInstalled.Version)),
                            ConformityPropertyType.Basic,
                            "QueryApplicationsInstalled_Version",
                            ConformityUnitType.Version));
                    dialogData.Name = "Inventory_SystemInformation_Applications";
                    dialogData.RadioButtonLocalization = "QueryApplicationsInstalled_RadioButton";
                    // Set after Name and RadioButtonLocalization. The order of these assignments
                    // has no effect, since nothing reads them inside the builder.
                    dialogData.RadioButtonDegraded = true;
                    break;
                // An operating-system dialog has six entries, all with PropertyType Agent, and
                // none is flagged as identifying.
                case TypeOfSoftwareAndOsProperty.OperatingSystem:
                    OperatingSystemPoco os = new OperatingSystemPoco();
                    Type typeOs = typeof(OperatingSystemPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeOs,
                            typeOs.GetProperty(GetPropertyName(() => os.Architecture)),
                            ConformityPropertyType.Agent,
                            "QueryOperatingSystem_Architecture",
                            ConformityUnitType.Text));
                    // The build number has TextAndNumeric units. No comparator case covers that
                    // unit, so its comparator list is empty; the units offered are text and
                    // numeric.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeOs,
                            typeOs.GetProperty(GetPropertyName(() => os.BuildNumber)),
                            ConformityPropertyType.Agent,
                            "QueryOperatingSystem_BuildNumber",
                            ConformityUnitType.TextAndNumeric));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeOs,
                            typeOs.GetProperty(GetPropertyName(() => os.OsAndSp)),
                            ConformityPropertyType.Agent,
                            "QueryOperatingSystem_OsAndSp",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeOs,
                            typeOs.GetProperty(GetPropertyName(() => os.OsName)),
                            ConformityPropertyType.Agent,
                            "QueryOperatingSystem_OsName",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeOs,
                            typeOs.GetProperty(GetPropertyName(() => os.ProductId)),
                            ConformityPropertyType.Agent,
                            "QueryOperatingSystem_ProductId",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeOs,
                            typeOs.GetProperty(GetPropertyName(() => os.FeatureUpdateVersion)),
                            ConformityPropertyType.Agent,
                            "QueryOperatingSystem_FeatureUpdateVersion",
                            ConformityUnitType.Text));
                    // The dialog Name is the only key that GetCustomValueLocalization can fall
                    // back to for OS rules when isInventoryType is false.
                    dialogData.Name = "QueryConformity_OperatingSystem";
                    break;

                // A device-security dialog has six entries, all of the same shape. Each one tests
                // one security component.
                case TypeOfSoftwareAndOsProperty.DeviceSecurity:
                    DeviceSecurityPoco security = new DeviceSecurityPoco();
                    Type typeSecu = typeof(DeviceSecurityPoco);
                    // Security properties use MultiplesValues and the Security unit. Their
                    // comparators are limited to equal and different.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSecu,
                            typeSecu.GetProperty(GetPropertyName(() => security.Antispyware)),
                            ConformityPropertyType.MultiplesValues,
                            "QueryConformityAntispyware",
                            ConformityUnitType.Security));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSecu,
                            typeSecu.GetProperty(GetPropertyName(() => security.Antivirus)),
                            ConformityPropertyType.MultiplesValues,
                            "QueryConformityAntivirus",
                            ConformityUnitType.Security));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSecu,
                            typeSecu.GetProperty(GetPropertyName(() => security.AutoUpdate)),
                            ConformityPropertyType.MultiplesValues,
                            "QueryConformityAutoUpdate",
                            ConformityUnitType.Security));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSecu,
                            typeSecu.GetProperty(GetPropertyName(() => security.Firewall)),
                            ConformityPropertyType.MultiplesValues,
                            "QueryConformityFirewall",
                            ConformityUnitType.Security));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSecu,
                            typeSecu.GetProperty(GetPropertyName(() => security.InternetSettings)),
                            ConformityPropertyType.MultiplesValues,
                            "QueryConformityInternetSettings",
                            ConformityUnitType.Security));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeSecu,
                            typeSecu.GetProperty(GetPropertyName(() => security.UACControl)),
                            ConformityPropertyType.MultiplesValues,
                            "QueryConformityUACControl",
                            ConformityUnitType.Security));
                    // No radio-button key is set, so the title key is the fallback label for every
                    // security rule.
                    dialogData.Name = "DeviceSecurity_Home_Title";
                    break;
                // Reboot-required is a one-entry dialog read from AgentPoco.
                case TypeOfSoftwareAndOsProperty.RebootRequired:
                    // AgentPoco is not NetworkPoco, so its path prefix is looked up under
                    // InventoryPoco. Without a match there, the Type becomes
                    // "AgentPoco.RebootRequired".
                    AgentPoco agent = new AgentPoco();
                    Type typeAgent = typeof(AgentPoco);
                    // The Boolean unit gives Equal and Different, and Text is the only unit
                    // offered.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeAgent,
                            typeAgent.GetProperty(GetPropertyName(() => agent.RebootRequired)),
                            ConformityPropertyType.Agent,
                            "QueryConformityAgent_RebootRequired",
                            ConformityUnitType.Boolean));
                    // Name and the entry's name key are the same string, so both lookup modes of
                    // GetCustomValueLocalization return the same key for this rule.
                    dialogData.Name = "QueryConformityAgent_RebootRequired";
                    break;
            }
        }

        /// <summary>
        /// Builds the hardware base dialogs. BIOS, motherboard and computer use the Agent property
        /// type. Processors use Basic and flag the model as the identifying value.
        /// </summary>
        public static void GetPropertyDialogHardWare(TypeOfHardwareBaseProperty category,
            ConformityCreationWebDialog dialogData)
        {
            // One case per hardware category. An unmatched value leaves the dialog with no entries
            // and no Name.
            switch (category)
            {
                case TypeOfHardwareBaseProperty.BIOS:

                    #region Bios

                    // A BIOS dialog has six Agent entries. Date is the only one with the Date
                    // unit.
                    BiosPoco bios = new BiosPoco();
                    Type typeBios = typeof(BiosPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeBios,
                            typeBios.GetProperty(GetPropertyName(() => bios.Date)),
                            ConformityPropertyType.Agent,
                            "QueryBios_Date",
                            ConformityUnitType.Date));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeBios,
                            typeBios.GetProperty(GetPropertyName(() => bios.AssetTag)),
                            ConformityPropertyType.Agent,
                            "QueryBios_AssetTag",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeBios,
                            typeBios.GetProperty(GetPropertyName(() => bios.Version)),
                            ConformityPropertyType.Agent,
                            "QueryBios_Version",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeBios,
                            typeBios.GetProperty(GetPropertyName(() => bios.Manufacturer)),
                            ConformityPropertyType.Agent,
                            "QueryBios_Manufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeBios,
                            typeBios.GetProperty(GetPropertyName(() => bios.Model)),
                            ConformityPropertyType.Agent,
                            "QueryBios_Model",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeBios,
                            typeBios.GetProperty(GetPropertyName(() => bios.Serial)),
                            ConformityPropertyType.Agent,
                            "QueryBios_Serial",
                            ConformityUnitType.Text));
                    dialogData.Name = "QueryConformity_Bios";

                    #endregion

                    break;
                case TypeOfHardwareBaseProperty.Motherboard:

                    #region MotherBoard

                    // A motherboard dialog has three Agent text entries and no identifying value.
                    MotherboardPoco motherboard = new MotherboardPoco();
                    Type typeMotherboard = typeof(MotherboardPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMotherboard,
                            typeMotherboard.GetProperty(GetPropertyName(() => motherboard.Manufacturer)),
                            ConformityPropertyType.Agent,
                            "QueryMotherboard_Manufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMotherboard,
                            typeMotherboard.GetProperty(GetPropertyName(() => motherboard.Model)),
                            ConformityPropertyType.Agent,
                            "QueryMotherboard_Model",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeMotherboard,
                            typeMotherboard.GetProperty(GetPropertyName(() => motherboard.Serial)),
                            ConformityPropertyType.Agent,
                            "QueryMotherboard_Serial",
                            ConformityUnitType.Text));
                    dialogData.Name = "QueryConformity_MotherBoard";

                    #endregion

                    break;
                case TypeOfHardwareBaseProperty.Processors:

                    #region Processors

                    // A processor dialog has five entries. Four are compared per processor
                    // (Basic), and the core count is summed (Sum).
                    ProcessorPoco processor = new ProcessorPoco();
                    Type typeProcessors = typeof(ProcessorPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeProcessors,
                            typeProcessors.GetProperty(GetPropertyName(() => processor.Manufacturer)),
                            ConformityPropertyType.Basic,
                            "QueryProcessors_Manufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeProcessors,
                            typeProcessors.GetProperty(GetPropertyName(() => processor.Model)),
                            ConformityPropertyType.Basic,
                            "QueryProcessors_UniqModel",
                            ConformityUnitType.Text,
                            true));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeProcessors,
                            typeProcessors.GetProperty(GetPropertyName(() => processor.Architecture)),
                            ConformityPropertyType.Basic,
                            "QueryProcessors_Architecture",
                            ConformityUnitType.Text));
                    // Cores are summed over all processors, not compared one by one.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeProcessors,
                            typeProcessors.GetProperty(GetPropertyName(() => processor.Cores)),
                            ConformityPropertyType.Sum,
                            "QueryProcessors_TotalCores",
                            ConformityUnitType.Numeric));
                    // The MegaHertz unit gives the seven numeric comparators but offers only
                    // MegaHertz as a unit, with no text alternative.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeProcessors,
                            typeProcessors.GetProperty(GetPropertyName(() => processor.Frequency)),
                            ConformityPropertyType.Basic,
                            "QueryProcessors_Frequency",
                            ConformityUnitType.MegaHertz));
                    // The radio-button key is what GetCustomValueLocalization returns for
                    // processor rules when isInventoryType is false.
                    dialogData.Name = "QueryConformity_Processors";
                    dialogData.RadioButtonLocalization = "InventoryProcessors_RadioButton";

                    #endregion

                    break;
                case TypeOfHardwareBaseProperty.Computer:

                    #region Computer

                    // A computer dialog has four Agent entries. TpmVersion is the only one that
                    // uses the Version unit.
                    ComputerPoco computer = new ComputerPoco();
                    Type typeComputer = typeof(ComputerPoco);
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeComputer,
                            typeComputer.GetProperty(GetPropertyName(() => computer.Manufacturer)),
                            ConformityPropertyType.Agent,
                            "QueryComputer_Manufacturer",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeComputer,
                            typeComputer.GetProperty(GetPropertyName(() => computer.Model)),
                            ConformityPropertyType.Agent,
                            "QueryComputer_Model",
                            ConformityUnitType.Text));
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeComputer,
                            typeComputer.GetProperty(GetPropertyName(() => computer.Serial)),
                            ConformityPropertyType.Agent,
                            "QueryComputer_Serial",
                            ConformityUnitType.Text));
                    // The Version unit offers Version and Text, so a rule can compare the TPM
                    // version by order or as a string.
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeComputer,
                            typeComputer.GetProperty(GetPropertyName(() => computer.TpmVersion)),
                            ConformityPropertyType.Agent,
                            "QueryComputer_TpmVersion",
                            ConformityUnitType.Version));
                    dialogData.Name = "QueryConformity_Computer";

                    #endregion

                    break;
            }
        }

        /// <summary>
        /// Returns the member name of a lambda body such as "() =&gt; x.Size", which gives "Size".
        /// Returns null for any other body, and GetProperty(null) throws, so callers must pass a
        /// plain member access. The instance in the lambda is never evaluated, so it may be null.
        /// For "() =&gt; agent" the body reads the captured variable, and the result is the local
        /// name "agent".
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            // T is inferred from the member's own type, so a value-type member such as Size is not
            // wrapped in a conversion node. The body stays a MemberExpression and the name is
            // found.
            if (!(propertyExpression.Body is MemberExpression memberExpression))
            {
                return null;
            }

            // Only the member name is returned, with no declaring type, so two types with a field
            // of the same name give the same string.
            return memberExpression.Member.Name;
        }

        /// <summary>
        /// Returns the comparators offered for a unit type. The order of entries is the order shown
        /// to the user. Unit types with no case, such as MultipleFormats, TextAndNumeric and
        /// Date-only variants, return an empty list.
        /// </summary>
        public static List<ConformityPropertyTypeAndName> LoadComparatorListFromTypeIfSpecified(
            ConformityUnitType unitType = ConformityUnitType.Text)
        {
            // A new list on each call, so every property entry owns its comparator list and
            // changes to one do not reach another.
            List<ConformityPropertyTypeAndName> comparatorList = new List<ConformityPropertyTypeAndName>();
            // Calling the method with no argument uses the Text default and returns the Equal and
            // Different pair.
            switch (unitType)
            {
                // Dates get seven comparators ordered GreaterEqual, LessEqual, Greater, Less,
                // Between, Equal, Different. Numeric units put Between third.
                case ConformityUnitType.Date:
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_GreaterEqual",
                        Comparator = ConformityOperatorType.GreaterEqual,
                    });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_LessEqual",
                        Comparator = ConformityOperatorType.LessEqual,
                    });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_Greater",
                        Comparator = ConformityOperatorType.Greater,
                    });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Less", Comparator = ConformityOperatorType.Less });
                    // Dates use RangeDate for "between", while numeric units use Range. Both share
                    // the "Common_Between" label.
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_Between",
                        Comparator = ConformityOperatorType.RangeDate,
                    });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Equal", Comparator = ConformityOperatorType.Equal });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Different", Comparator = ConformityOperatorType.Different, });
                    break;
                // Text and Security share the same equal/different pair.
                case ConformityUnitType.Text:
                case ConformityUnitType.Security:
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Equal", Comparator = ConformityOperatorType.Equal });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_Different",
                        Comparator = ConformityOperatorType.Different,
                    });
                    break;

                // Boolean gives the same two comparators as Text but has its own case. Its list
                // can change without touching Text.
                case ConformityUnitType.Boolean:
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Equal", Comparator = ConformityOperatorType.Equal });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_Different",
                        Comparator = ConformityOperatorType.Different,
                    });
                    break;
                // Sizes, version, floating sizes, numeric and frequency all fall through to one
                // list of seven comparators.
                case ConformityUnitType.FixedDataBytes:
                case ConformityUnitType.FixedDataKB:
                case ConformityUnitType.FixedDataMB:
                case ConformityUnitType.FixedDataGB:
                case ConformityUnitType.FixedDataTB:
                // Version is ordered like the numeric units, so it gets the range and ordering
                // comparators.
                case ConformityUnitType.Version:
                case ConformityUnitType.FloatingDataGB:
                case ConformityUnitType.FloatingDataMB:
                case ConformityUnitType.Numeric:
                case ConformityUnitType.MegaHertz:
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_GreaterEqual",
                        Comparator = ConformityOperatorType.GreaterEqual,
                    });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_LessEqual",
                        Comparator = ConformityOperatorType.LessEqual,
                    });
                    // Numeric "between" uses Range. The Date case above maps the same label to
                    // RangeDate, so the comparator depends on the unit, not the label.
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Between", Comparator = ConformityOperatorType.Range });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Equal", Comparator = ConformityOperatorType.Equal });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Different", Comparator = ConformityOperatorType.Different });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Greater", Comparator = ConformityOperatorType.Greater });
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Less", Comparator = ConformityOperatorType.Less });
                    break;

                // Monitoring rules are checked by publication and incident state rather than by
                // value comparison.
                case ConformityUnitType.MonitoringRuleCommand:
                    // Three comparators only, with no equality test, since the monitoring entry is
                    // checked through publication and incident state.
                    comparatorList.Add(new ConformityPropertyTypeAndName { Name = "Common_Published", Comparator = ConformityOperatorType.Published });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_NotPublished",
                        Comparator = ConformityOperatorType.NotPublished,
                    });
                    comparatorList.Add(new ConformityPropertyTypeAndName
                    {
                        Name = "Common_NotHavingIncident",
                        Comparator = ConformityOperatorType.NotHavingIncident,
                    });
                    break;
            }

            // Unit types with no case reach this point with an empty list. MultipleFormats,
            // TextAndNumeric and any value not listed above get no comparator.
            return comparatorList;
        }

        /// <summary>
        /// Builds the dotted path a rule uses to reach a value from an agent. If the type is found
        /// as a property (or IList property) of InventoryPoco, or of AgentPoco for NetworkPoco, the
        /// path is "&lt;prefix&gt;.&lt;that property&gt;.&lt;field&gt;". For example, a disk list
        /// property named "Disks" gives "Inventory.Disks.Size". Otherwise it is
        /// "&lt;TypeName&gt;.&lt;field&gt;". Returns an empty string when propertyInfo is null.
        /// </summary>
        public static string LoadTypeFromTargetTypeAndProperty(Type type, PropertyInfo propertyInfo)
        {
            // Stays empty when propertyInfo is null. CreateNewConformityPropertyCreationJson then
            // uses the localization key as the Type.
            string typeToReturn = string.Empty;

            // The type argument is used only inside this branch, so a null PropertyInfo returns ""
            // whatever type is passed.
            if (propertyInfo != null)
            {
                // Network cards hang directly off the agent; every other type is searched under
                // the inventory.
                string currentType = type == typeof(NetworkPoco)
                    ? GetInventoryPropertyName(type, typeof(AgentPoco))
                    : GetInventoryPropertyName(type, typeof(InventoryPoco));
                // An empty result means the container has no property of this type or of IList of
                // it, so the path starts from the type's own name.
                if (string.IsNullOrEmpty(currentType))
                {
                    // For example, GroupManual with the Group member gives "GroupManual.Group"
                    // when InventoryPoco has no GroupManual property.
                    typeToReturn += type.Name;
                    // The string holds a literal ".", so this produces "TypeName.Field".
                    typeToReturn += $"{"."}{propertyInfo.Name}";
                }
                else
                {
                    // Null is fine: GetPropertyName reads the lambdas only as expression trees, so
                    // agent is never dereferenced.
                    AgentPoco agent = null;
                    // When the found member is "Networks", the prefix is the name of the local
                    // variable "agent". Any other member gets the name of the Inventory property
                    // instead.
                    if (currentType == "Networks")
                    {
                        // Reading the captured local makes the body a member access on the closure
                        // field, so the prefix is the variable name "agent". For example, the MAC
                        // address then becomes "agent.Networks.MacAddress".
                        typeToReturn += $"{GetPropertyName(() => agent)}";
                    }
                    else
                    {
                        // This gives the literal prefix "Inventory", taken from the AgentPoco
                        // member name rather than typed as a string.
                        typeToReturn += $"{GetPropertyName(() => agent.Inventory)}";
                    }

                    // The found container property comes second. For example, an
                    // IList<ProcessorPoco> property named Processors gives "Inventory.Processors".
                    typeToReturn += $"{"."}{currentType}";
                    // The field name is always the last segment, taken from the PropertyInfo, for
                    // example "Inventory.Processors.Cores".
                    typeToReturn += $"{"."}{propertyInfo.Name}";
                }
            }

            // Returns either "" or a path of two or three segments joined by dots.
            return typeToReturn;
        }

        /// <summary>
        /// Returns the units a user may choose for a property. The first entry is the property's
        /// own unit, and the others are allowed alternatives; for example, GB also allows MB and
        /// TB. Unit types with no case, such as the floating data sizes, return an empty list.
        /// </summary>
        public static List<ConformityUnitTypeAndName> LoadUnitTypesFromOneType(ConformityUnitType unitType)
        {
            // A new list on each call, like the comparator list, so entries never share unit
            // lists.
            List<ConformityUnitTypeAndName> unitsType = new List<ConformityUnitTypeAndName>();
            switch (unitType)
            {
                // Date offers only Date, with no text alternative.
                case ConformityUnitType.Date:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Date, Name = "Common_Date" });
                    break;
                // Each fixed size offers itself first, then neighbouring scales. Bytes offers only
                // Bytes and KB.
                case ConformityUnitType.FixedDataBytes:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataBytes, Name = "Common_Unit_Bytes" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataKB, Name = "Common_Unit_KB" });
                    break;
                case ConformityUnitType.FixedDataKB:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataKB, Name = "Common_Unit_KB" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataMB, Name = "Common_Unit_MB" });
                    break;
                case ConformityUnitType.FixedDataMB:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataMB, Name = "Common_Unit_MB" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataGB, Name = "Common_Unit_GB" });
                    break;
                // GB is the only fixed size that offers scales on both sides, MB and TB.
                case ConformityUnitType.FixedDataGB:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataGB, Name = "Common_Unit_GB" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataMB, Name = "Common_Unit_MB" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataTB, Name = "Common_Unit_TB" });
                    break;
                // TB offers only TB and GB, with nothing larger.
                case ConformityUnitType.FixedDataTB:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataTB, Name = "Common_Unit_TB" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.FixedDataGB, Name = "Common_Unit_GB" });
                    break;
                // Version offers Text as an alternative, so a version can also be compared as a
                // plain string.
                case ConformityUnitType.Version:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Version, Name = "Common_Version" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Text, Name = "Common_Text" });
                    break;
                // A boolean is offered as text, so booleans are entered as text values.
                case ConformityUnitType.Text:
                case ConformityUnitType.Boolean:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Text, Name = "Common_Text" });
                    break;
                // Numeric offers Numeric and then Text.
                case ConformityUnitType.Numeric:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Numeric, Name = "Common_Numeric" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Text, Name = "Common_Text" });
                    break;
                // MegaHertz has no alternative unit, so frequencies can only be compared in MHz.
                case ConformityUnitType.MegaHertz:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.MegaHertz, Name = "Common_MegaHertz" });
                    break;
                // The monitoring unit's display key is the same string as the monitoring dialog's
                // Name.
                case ConformityUnitType.MonitoringRuleCommand:
                    unitsType.Add(new ConformityUnitTypeAndName
                    {
                        Type = ConformityUnitType.MonitoringRuleCommand,
                        Name = "MonitoringRuleCommand",
                    });
                    break;
                // Security offers one unit with its own display key, used for all six
                // device-security entries.
                case ConformityUnitType.Security:
                    unitsType.Add(new ConformityUnitTypeAndName
                    {
                        Type = ConformityUnitType.Security,
                        Name = "QueryConformitySecurity",
                    });
                    break;
                // The first entry is Text, not MultipleFormats, because MultipleFormats is not
                // itself offered as a unit. The user picks one of the four concrete formats.
                case ConformityUnitType.MultipleFormats:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Text, Name = "Common_Text" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Numeric, Name = "Common_Numeric" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Version, Name = "Common_Version" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Date, Name = "Common_Date" });
                    break;
                // TextAndNumeric also starts with Text and offers Numeric as the second choice.
                case ConformityUnitType.TextAndNumeric:
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Text, Name = "Common_Text" });
                    unitsType.Add(new ConformityUnitTypeAndName { Type = ConformityUnitType.Numeric, Name = "Common_Numeric" });
                    break;
            }

            // The floating data sizes and any other value without a case return an empty list,
            // even though they have comparators.
            return unitsType;
        }

        /// <summary>
        /// Returns the name of the first property of baseType whose type is `type`. Failing that,
        /// it takes the first property of type IList&lt;type&gt;; other collection types are not
        /// matched. Returns an empty string when neither is found. If several properties qualify,
        /// which one is "first" is decided by GetFirstPropertyOfType.
        /// </summary>
        public static string GetInventoryPropertyName(Type type, Type baseType)
        {
            // An exact property of the type is tried first, so a single-valued property wins over
            // a list property of the same element type.
            MemberInfo memberInfo = baseType.GetFirstPropertyOfType(type);
            if (memberInfo == null)
            {
                Type collectionOfType = typeof(IList<>);
                // MakeGenericType builds the closed interface, for example IList<DriveDiskPoco>,
                // for the second search.
                memberInfo = baseType.GetFirstPropertyOfType(collectionOfType.MakeGenericType(type));
            }

            // Either failure gives an empty string, which callers read as "not found" and use to
            // fall back to the type's own name.
            if (type == null || memberInfo == null)
            {
                return string.Empty;
            }

            // Returns only the property's name, such as a collection name, never its type.
            return memberInfo.Name;
        }

        /// <summary>
        /// Returns the dialogs with all properties contained from all agents.
        /// Because the properties come from query definition, this methodology allows
        /// us to be generically scaling at the time of creating new properties
        /// (to comply) to query.
        /// </summary>
        /// <returns></returns>
        public static IList<ConformityCreationWebDialog> GetPropertiesForAllTypesOfInventoryDatas()
        {
            // Each tab is expanded into one dialog per value of its sub-enum. Adding an enum value
            // without a matching case yields a dialog with no properties and no Name, which is
            // still added to the list.
            IList<ConformityCreationWebDialog> dialogDatas = new List<ConformityCreationWebDialog>();

            // Enum.GetValues yields boxed values, so typeOfProperty is an object and each case
            // below matches by value. The order of tabs here does not matter, since the result is
            // sorted at the end.
            foreach (var typeOfProperty in Enum.GetValues(typeof(TypeOfConformityPropertyTab)))
            {
                // An enum value with no case, such as a new tab, adds no dialog at all. A new
                // sub-category value adds an empty dialog.
                switch (typeOfProperty)
                {
                    case TypeOfConformityPropertyTab.HardwareBase:
                        foreach (var typeOfHardwareProperty in Enum.GetValues(typeof(TypeOfHardwareBaseProperty)))
                        {
                            // Each dialog is new and receives its Properties list before the
                            // builder runs, because every builder calls Add on it directly.
                            ConformityCreationWebDialog dialogData = new ConformityCreationWebDialog();
                            // The cast unboxes the object back to the tab enum so DialogType
                            // records which tab the dialog belongs to.
                            dialogData.DialogType = (TypeOfConformityPropertyTab)typeOfProperty;
                            dialogData.Properties = new List<ConformityPropertyCreationJson>();
                            ConformityUtils.GetPropertyDialogHardWare((TypeOfHardwareBaseProperty)typeOfHardwareProperty, dialogData);
                            dialogDatas.Add(dialogData);
                        }

                        break;
                    case TypeOfConformityPropertyTab.SoftwareAndOS:
                        foreach (var typeOfSoftWareProperty in Enum.GetValues(typeof(TypeOfSoftwareAndOsProperty)))
                        {
                            ConformityCreationWebDialog dialogData = new ConformityCreationWebDialog();
                            dialogData.DialogType = (TypeOfConformityPropertyTab)typeOfProperty;
                            dialogData.Properties = new List<ConformityPropertyCreationJson>();
                            ConformityUtils.GetPropertyDialogSoftware(
                                (TypeOfSoftwareAndOsProperty)typeOfSoftWareProperty,
                                dialogData);
                            dialogDatas.Add(dialogData);
                        }

                        break;
                    case TypeOfConformityPropertyTab.Peripheral:
                        foreach (var typeOfPeripheral in Enum.GetValues(typeof(TypeOfPeripheralProperty)))
                        {
                            ConformityCreationWebDialog dialogData = new ConformityCreationWebDialog();
                            dialogData.DialogType = (TypeOfConformityPropertyTab)typeOfProperty;
                            dialogData.Properties = new List<ConformityPropertyCreationJson>();
                            ConformityUtils.GetPropertyDialogDeviceConfiguration(
                                (TypeOfPeripheralProperty)typeOfPeripheral,
                                dialogData);
                            dialogDatas.Add(dialogData);
                        }

                        break;
                    case TypeOfConformityPropertyTab.ManagerConfiguration:
                        // Manager-configuration dialogs are the only ones that can be skipped, and
                        // only through CheckIfPropertyCanBeLoaded.
                        foreach (var typeOfManagerConfigurationProperty in Enum.GetValues(typeof(TypeOfManagerConfigurationProperty)))
                        {
                            // Custom-field dialogs are skipped entirely when no custom field
                            // exists, so no empty dialog is added.
                            if (CheckIfPropertyCanBeLoaded((TypeOfManagerConfigurationProperty)typeOfManagerConfigurationProperty))
                            {
                                ConformityCreationWebDialog dialogData = new ConformityCreationWebDialog();
                                dialogData.DialogType = (TypeOfConformityPropertyTab)typeOfProperty;
                                dialogData.Properties = new List<ConformityPropertyCreationJson>();
                                ConformityUtils.GetPropertyDialogManagerConfiguration(
                                    (TypeOfManagerConfigurationProperty)typeOfManagerConfigurationProperty,
                                    dialogData);
                                dialogDatas.Add(dialogData);
                            }
                        }

                        break;
                    case TypeOfConformityPropertyTab.UI:
                        // Distinct drops enum members that share a numeric value, so an alias
                        // makes one dialog instead of two. The Devices loop does the same.
                        foreach (var typeOfCardAndDisk in Enum.GetValues(typeof(TypeOfCardsAndDisksProperty)).Cast<TypeOfCardsAndDisksProperty>().Distinct())
                        {
                            ConformityCreationWebDialog dialogData = new ConformityCreationWebDialog();
                            dialogData.DialogType = (TypeOfConformityPropertyTab)typeOfProperty;
                            dialogData.Properties = new List<ConformityPropertyCreationJson>();
                            ConformityUtils.GetPropertyDialogCardAndDisksConfiguration(
                                (TypeOfCardsAndDisksProperty)typeOfCardAndDisk,
                                dialogData);
                            dialogDatas.Add(dialogData);
                        }

                        break;
                    case TypeOfConformityPropertyTab.Devices:
                        // Devices dialogs are built by the private
                        // GetDevicesPropertiesConfiguration and hold one property each.
                        foreach (var typeOfDevices in Enum.GetValues(typeof(TypeOfDevicesProperty)).Cast<TypeOfDevicesProperty>().Distinct())
                        {
                            ConformityCreationWebDialog dialogData = new ConformityCreationWebDialog();
                            dialogData.DialogType = (TypeOfConformityPropertyTab)typeOfProperty;
                            dialogData.Properties = new List<ConformityPropertyCreationJson>();
                            ConformityUtils.GetDevicesPropertiesConfiguration(
                                (TypeOfDevicesProperty)typeOfDevices,
                                dialogData);
                            dialogDatas.Add(dialogData);
                        }

                        break;
                    // Installed updates get three PatchManagement entries: KB article and title as
                    // Text, and the date as Date.
                    case TypeOfConformityPropertyTab.PatchManagementInstalledUpdates:
                        // Installed updates have a single dialog, built here rather than in a
                        // per-category method.
                        Type typeUpdateHistoryEntry = typeof(UpdateHistoryEntryPoco);
                        // Null on purpose. The lambdas below only supply member names.
                        UpdateHistoryEntryPoco entry = null;

                        var kbArticleProperty = CreateNewConformityPropertyCreationJson(
                            typeUpdateHistoryEntry,
                            typeUpdateHistoryEntry.GetProperty(GetPropertyName(() => entry.KBArticle)),
                            ConformityPropertyType.PatchManagement,
                            "Conformity_PatchManagement_InstalledUpdates_KBArticle",
                            ConformityUnitType.Text);

                        var titleProperty = CreateNewConformityPropertyCreationJson(
                            typeUpdateHistoryEntry,
                            typeUpdateHistoryEntry.GetProperty(GetPropertyName(() => entry.Title)),
                            ConformityPropertyType.PatchManagement,
                            "Conformity_PatchManagement_InstalledUpdates_Title",
                            ConformityUnitType.Text);

                        var dateProperty = CreateNewConformityPropertyCreationJson(
                            typeUpdateHistoryEntry,
                            typeUpdateHistoryEntry.GetProperty(GetPropertyName(() => entry.Date)),
                            ConformityPropertyType.PatchManagement,
                            "Conformity_PatchManagement_InstalledUpdates_Date",
                            ConformityUnitType.Date);

                        // No radio-button key is set, so GetCustomValueLocalization falls back to
                        // this Name for update rules. No entry is flagged as identifying.
                        var dataDialog = new ConformityCreationWebDialog
                        {
                            Name = "Conformity_PatchManagement_InstalledUpdates",
                            DialogType = (TypeOfConformityPropertyTab)typeOfProperty,
                            Properties = new List<ConformityPropertyCreationJson> { kbArticleProperty, titleProperty, dateProperty },
                        };
                        // The dialog is added once per pass over the tab enum, so installed
                        // updates always form exactly one dialog.
                        dialogDatas.Add(dataDialog);
                        break;
                }
            }

            // Sorted by Name, which holds localization keys, so the order follows the keys and not
            // the translated text. Dialogs with a null Name come first.
            return dialogDatas.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Only the custom-field category depends on data. Every other manager-configuration
        /// category can always be loaded.
        /// </summary>
        private static bool CheckIfPropertyCanBeLoaded(TypeOfManagerConfigurationProperty propertyType)
        {
            // Only CustomField triggers a database query here, so the other categories cost
            // nothing extra.
            if (propertyType == TypeOfManagerConfigurationProperty.CustomField)
            {
                // A separate context is opened and disposed just for this check.
                // GetPropertyDialogManagerConfiguration then opens another one for the per-type
                // checks.
                using (IDaoContext context = DaoContext.Create(true))
                {
                    // Any custom field at all lets the dialog be built. Which entries it holds is
                    // decided later by the per-type checks.
                    return context.Create<DaoCustomField>().HasCustomField();
                }
            }

            // Groups, monitoring, tags and any new category pass straight through to building.
            return true;
        }

        /// <summary>
        /// Device-level properties come straight from AgentPoco. Since AgentPoco is neither
        /// NetworkPoco nor presumably a property of InventoryPoco, their paths read
        /// "AgentPoco.&lt;field&gt;". Each dialog holds one property, and its Name equals that
        /// property's key.
        /// </summary>
        private static void GetDevicesPropertiesConfiguration(TypeOfDevicesProperty category,
            ConformityCreationWebDialog dialogData)
        {
            // One AgentPoco instance anchors every lambda in this method. Its values are never
            // read.
            AgentPoco agent = new AgentPoco();
            Type typeAgent = typeof(AgentPoco);
            // Each device category adds one entry with PropertyType Tag. The dialog Name equals
            // that entry's key.
            switch (category)
            {
                // The .NET version uses the Version unit, so it can be ordered and compared as
                // Version or Text.
                case TypeOfDevicesProperty.AgentDotNetVersion:
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeAgent,
                            typeAgent.GetProperty(GetPropertyName(() => agent.DotNetFrameworkVersion)),
                            ConformityPropertyType.Tag,
                            "QueryConformityDotNetFrameworkVersion",
                            ConformityUnitType.Version));
                    dialogData.Name = "QueryConformityDotNetFrameworkVersion";
                    break;
                // The agent version also uses Version, so rules such as "at least a given version"
                // get GreaterEqual.
                case TypeOfDevicesProperty.DeviceAgentVersion:
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeAgent,
                            typeAgent.GetProperty(GetPropertyName(() => agent.DeviceAgentVersion)),
                            ConformityPropertyType.Tag,
                            "QueryConformityDeviceAgentVersion",
                            ConformityUnitType.Version));
                    dialogData.Name = "QueryConformityDeviceAgentVersion";
                    break;
                // The machine name is Text, so only Equal and Different are offered.
                case TypeOfDevicesProperty.MachineName:
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeAgent,
                            typeAgent.GetProperty(GetPropertyName(() => agent.MachineName)),
                            ConformityPropertyType.Tag,
                            "QueryConformityMachineName",
                            ConformityUnitType.Text));
                    dialogData.Name = "QueryConformityMachineName";
                    break;
                // The time zone is plain text, limited to Equal and Different.
                case TypeOfDevicesProperty.CurrentTimeZone:
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeAgent,
                            typeAgent.GetProperty(GetPropertyName(() => agent.CurrentTimeZone)),
                            ConformityPropertyType.Tag,
                            "QueryConformityCurrentTimeZone",
                            ConformityUnitType.Text));
                    dialogData.Name = "QueryConformityCurrentTimeZone";
                    break;
                // The domain is plain text, limited to Equal and Different.
                case TypeOfDevicesProperty.Domain:
                    dialogData.Properties.Add(
                        CreateNewConformityPropertyCreationJson(
                            typeAgent,
                            typeAgent.GetProperty(GetPropertyName(() => agent.Domain)),
                            ConformityPropertyType.Tag,
                            "QueryConformityDomain",
                            ConformityUnitType.Text));
                    dialogData.Name = "QueryConformityDomain";
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Expects propertyType split into exactly two parts, with the localization key second. For
        /// custom fields it returns a fixed description. A tag key returns its friendly name. Any
        /// other key returns its "_Description" text with dots turned into spaces. Any other length
        /// returns an empty string.
        /// </summary>
        public static string GetPropertyDescription(string[] propertyType, ConformityPropertyType type)
        {
            // Stays empty for non-custom-field types when propertyType does not have exactly two
            // elements.
            string description = string.Empty;
            // The custom-field check runs before the length check, so for that type propertyType
            // is never read.
            if (type == ConformityPropertyType.Property)
            {
                // Every custom-field rule gets the same description, whatever its field or data
                // type.
                description = Localization.Instance["Custom_Field_Description"];
            }
            else if (propertyType.Length == 2)
            {
                // The second element is the localization key. For example, a key for a tag that
                // has a friendly name returns that name; otherwise the "<key>_Description" text is
                // used with its dots replaced by spaces.
                description = GetTagPropertyName(propertyType[1])
                    ?? Localization.Instance[$"{propertyType[1]}_Description"].Replace(".", " ");
            }

            return description;
        }

        /// <summary>
        /// Returns the translated display name of a user-tag or auto-tag key. For an auto-tag
        /// command key it wraps the name in the command label. For any other key it returns null.
        /// </summary>
        public static string GetTagPropertyName(string propertyName)
        {
            // A null name leaves isTagAutoCommand false. The set lookup below then fails and the
            // method returns null.
            bool isTagAutoCommand = propertyName?.StartsWith("QueryAgent_TagAuto", StringComparison.Ordinal) == true
                && propertyName.EndsWith("Command", StringComparison.Ordinal);

            // Strips the "Command" suffix so the auto-tag commands share their tag's name, e.g.
            // "QueryAgent_TagAuto3Command" becomes "QueryAgent_TagAuto3". Only auto tags are
            // stripped; "QueryAgent_Tag1Command" stays as it is and is not in the set.
            string nameWithoutCommand = isTagAutoCommand
                ? propertyName.Substring(0, propertyName.Length - "Command".Length)
                : propertyName;

            // Only the ten tag keys pass. Every other rule key, including
            // "QueryAgent_Tag1Command", returns null here.
            if (!CustomizableTagProperties.Contains(nameWithoutCommand))
            {
                return null;
            }

            // The lookup uses the key with "Command" already stripped, so a command and its auto
            // tag share one translation.
            string friendlyName = Localization.Instance[nameWithoutCommand];
            // An empty translation returns null, so GetPropertyDescription falls back to the
            // generic description.
            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                return null;
            }

            // For example, "QueryAgent_TagAuto3Command" gives the friendly name of TagAuto3 passed
            // as the argument to the command format key. A plain tag key returns the name as is.
            return isTagAutoCommand
                ? Localization.Format("QueryAgent_TagAutoCommand_FriendlyName", friendlyName)
                : friendlyName;
        }

        /// <summary>
        /// Gets an item name; if its type is 'Property' try to find a custom field property.
        /// </summary>
        /// <param name="type">a string</param>
        /// <param name="itemName">a string</param>
        /// <param name="context">a context</param>
        /// <param name="entityDeleted"> if entity has been deleted.</param>
        /// <returns>a string</returns>
        public static string GetConformityItemName(ConformityPropertyType type, string itemName, DaoContext context, out bool entityDeleted)
        {
            // Set before any return, so every path leaves the out parameter assigned, as C#
            // requires. Only the soft-deleted case sets it to true.
            entityDeleted = false;
            // The default label is "For <item>", with "Unknown" used when itemName is blank. It is
            // returned for every non-custom-field type, and for custom-field items whose name is
            // not an integer ID.
            var name = $"{Localization.Instance["Common_For"]} {(string.IsNullOrWhiteSpace(itemName) ? Localization.Instance["Common_Unknown"] : itemName)}";

            // Every type other than Property returns the "For <item>" label without touching the
            // context.
            if (type != ConformityPropertyType.Property)
            {
                return name;
            }

            // int.TryParse with default styles accepts leading and trailing spaces and a sign, so
            // " 12 " is treated as ID 12 and "abc" keeps the default label.
            if (!int.TryParse(itemName, out var customFieldId))
            {
                return name;
            }

            // Custom-field rules store the field ID as the item name.
            CustomFieldPoco customField = context.Create<DaoCustomField>().Get(customFieldId);
            // A numeric ID that no longer exists gives an empty string, not the default label, and
            // entityDeleted stays false.
            if (customField == null)
            {
                return string.Empty;
            }

            // Soft-deleted fields keep their name, add a "deleted" suffix, and report
            // entityDeleted so the caller can tell them apart.
            if (customField.Removed)
            {
                entityDeleted = true;
                return $"{customField.CustomFieldName} ({Localization.Instance["Custom_Field_Compliance_Deleted"]})";
            }

            // A live custom field returns just its stored name, without the "For" prefix used for
            // other items.
            return customField.CustomFieldName;
        }

        /// <summary>
        /// Builds one selectable property with the comparators and units allowed by unitType.
        /// isIdentifiantValue marks the value that identifies a row in a multi-row table.
        /// </summary>
        private static ConformityPropertyCreationJson CreateNewConformityPropertyCreationJson(Type type, PropertyInfo property,
            ConformityPropertyType propertyType, string localizedPropertyName, ConformityUnitType unitType, bool isIdentifiantValue = false)
        {
            // The comparator and unit lists come from the same unitType, so the operators and
            // units offered always match. Type is taken from reflection first.
            var generatedPropertyCreationJson = new ConformityPropertyCreationJson
            {
                Comparators = LoadComparatorListFromTypeIfSpecified(unitType),
                Type = LoadTypeFromTargetTypeAndProperty(type, property),
                PropertyType = propertyType,
                Name = localizedPropertyName,
                UnitTypes = LoadUnitTypesFromOneType(unitType),
                IsIdentifiantValue = isIdentifiantValue,
            };

            // Properties with no PropertyInfo, such as custom fields, get an empty path. The
            // localization key then serves as their Type, and it must stay unique within the
            // dialog.
            if (string.IsNullOrEmpty(generatedPropertyCreationJson.Type))
            {
                generatedPropertyCreationJson.Type = localizedPropertyName;
            }

            // The returned entry is new and not cached. Every catalogue build gives new objects.
            return generatedPropertyCreationJson;
        }

        /// <summary>
        /// Groups agents by the current value of a property, given by its path or field name. An
        /// unknown property returns an empty sequence. Keys may be null where the source value is
        /// null, and GroupBy keeps null keys as a group of their own.
        /// </summary>
        public static IEnumerable<IGrouping<string, AgentPoco>> GetPredefinedValues(string property, IList<AgentPoco> agents, string customName = null)
        {
            // Starts as an empty list, so an unknown or null property string returns it with no
            // grouping done.
            IEnumerable<IGrouping<string, AgentPoco>> output = new List<IGrouping<string, AgentPoco>>();
            // Matching is exact and case-sensitive. Callers must pass the same full paths or bare
            // member names used below, such as "Inventory.Computer.Model" or "MachineName".
            switch (property)
            {
                // "-1" puts every agent into one group keyed by customName. An empty agent list
                // gives no group.
                case "-1":
                    output = agents.GroupBy(x => customName);
                    break;
                case "Inventory.Processors.Architecture":
                    // Only the first processor's architecture is used. Agents with no inventory or
                    // no processors fall into the empty-string group.
                    output = agents.GroupBy(x => x.Inventory?.Processors != null && x.Inventory.Processors.Count() > 0
                        ? x.Inventory.Processors[0].Architecture
                        : string.Empty);
                    break;
                case "Inventory.OperatingSystem.BuildNumber":
                    // Agents without an inventory or OS object go into the empty-string group. A
                    // present OS with a null build number gives a null key.
                    output = agents.GroupBy(x => x.Inventory?.OperatingSystem != null
                        ? x.Inventory.OperatingSystem.BuildNumber
                        : string.Empty);
                    break;
                case "Inventory.Computer.Manufacturer":
                    // Manufacturer and model follow the same rule: a missing inventory or computer
                    // object maps to the empty-string group.
                    output = agents.GroupBy(x => x.Inventory?.Computer != null
                        ? x.Inventory.Computer.Manufacturer
                        : string.Empty);
                    break;
                case "Inventory.Computer.Model":
                    output = agents.GroupBy(x => x.Inventory?.Computer != null
                        ? x.Inventory.Computer.Model
                        : string.Empty);
                    break;
                case "Inventory.OperatingSystem.OsName":
                    output = agents.GroupBy(x => x.Inventory?.OperatingSystem != null
                        ? x.Inventory.OperatingSystem.OsName
                        : string.Empty);
                    break;
                case "Inventory.OperatingSystem.Architecture":
                    // The architecture is turned into a string so all keys are strings.
                    output = agents.GroupBy(x =>
                        x.Inventory?.OperatingSystem == null ? string.Empty : x.Inventory.OperatingSystem.Architecture.StoredName());
                    break;
                case "Inventory.OperatingSystem.OsAndSp":
                    output = agents.GroupBy(x => x.Inventory?.OperatingSystem != null
                        ? x.Inventory.OperatingSystem.OsAndSp
                        : string.Empty);
                    break;
                case "DeviceAgentVersion":
                    // Bare member names read AgentPoco directly with no null handling, so null
                    // values of these members form a null-keyed group.
                    output = agents.GroupBy(x => x.DeviceAgentVersion);
                    break;
                case "Tag1":
                    // Each tag case groups by that tag's raw value, so agents with the same text
                    // share one group.
                    output = agents.GroupBy(x => x.Tag1);
                    break;
                case "Tag2":
                    output = agents.GroupBy(x => x.Tag2);
                    break;
                case "Tag3":
                    output = agents.GroupBy(x => x.Tag3);
                    break;
                case "Tag4":
                    output = agents.GroupBy(x => x.Tag4);
                    break;
                case "Tag5":
                    output = agents.GroupBy(x => x.Tag5);
                    break;
                case "TagAuto1":
                    output = agents.GroupBy(x => x.TagAuto1);
                    break;
                case "TagAuto2":
                    output = agents.GroupBy(x => x.TagAuto2);
                    break;
                case "TagAuto3":
                    output = agents.GroupBy(x => x.TagAuto3);
                    break;
                case "TagAuto4":
                    output = agents.GroupBy(x => x.TagAuto4);
                    break;
                case "TagAuto5":
                    output = agents.GroupBy(x => x.TagAuto5);
                    break;
                case "NetworkAddress":
                    // NetworkAddress, MachineName, IpAddress and MacAddress group by the
                    // agent-level value itself, not by anything from the network-card inventory.
                    output = agents.GroupBy(x => x.NetworkAddress);
                    break;
                case "MachineName":
                    output = agents.GroupBy(x => x.MachineName);
                    break;
                case "IpAddress":
                    output = agents.GroupBy(x => x.IpAddress);
                    break;
                case "Inventory.Bios.Model":
                    // Only the BIOS model has a predefined grouping among the BIOS fields. Missing
                    // inventory or BIOS maps to the empty-string group.
                    output = agents.GroupBy(x => x.Inventory?.Bios != null
                        ? x.Inventory.Bios.Model
                        : string.Empty);
                    break;
                case "MacAddress":
                    output = agents.GroupBy(x => x.MacAddress);
                    break;
                case "Dhcp":
                    // Dhcp and WriteFilterState are turned into strings to fit the string key.
                    output = agents.GroupBy(x => x.Dhcp.ToString());
                    break;
                case "WriteFilterState":
                    output = agents.GroupBy(x => x.WriteFilterState.ToString());
                    break;
                case "WriteFilterType":
                    // No ToString call is needed here, because the member's value already fits the
                    // string key required by the output type.
                    output = agents.GroupBy(x => x.WriteFilterType);
                    break;
                case "Inventory.Processors.Cores":
                    // The key is the total core count over all processors as text, e.g. two
                    // quad-core processors give "8". A null list gives an empty string. An empty
                    // list gives "0", unlike the architecture and model cases, which give an empty
                    // string.
                    output = agents.GroupBy(x => x.Inventory?.Processors == null ? string.Empty : x.Inventory.Processors.Sum(p => p.Cores).ToString());
                    break;
                case "Inventory.Processors.Model":
                    // Like the architecture case, only the first processor's model is used. A
                    // machine with processors of different models is grouped by the first one.
                    output = agents.GroupBy(x => x.Inventory?.Processors != null && x.Inventory.Processors.Count > 0
                        ? x.Inventory.Processors[0].Model
                        : string.Empty);
                    break;
            }

            // GroupBy is deferred. Grouping runs when the caller enumerates the result, so changes
            // to the agent list before then are seen.
            return output;
        }
    }
}
