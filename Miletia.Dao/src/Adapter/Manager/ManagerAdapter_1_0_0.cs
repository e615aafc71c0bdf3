/*
 * Converts between the transfer models an agent sends or receives and the stored agent records,
 * for agents at protocol 1.0.0 and above. Nearly every area comes as a pair: a LoadEntity overload
 * writes a model into a record, and an ExtractModel overload builds a model from a record. Both
 * return a success flag and mostly log null arguments instead of throwing. List overloads walk
 * their items, call the single-item overloads and combine the flags. LoadInventory merges a newly
 * reported inventory into the stored one section by section, and resource files are resolved
 * against the repository folder and the file store of the adapter's transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Agent.Groups;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Monitor;
using Miletia.Common.Utils;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Models.UserExperience;
using Miletia.Common.Models.WriteFilter;
using Miletia.Dao.Repository.File;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.Manager.Common.Domain.Inventory.Device;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Event;
using Miletia.Web.Manager;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// The overload is picked from the record and model types, so each new model type needs its own
    /// LoadEntity and ExtractModel pair. Every mapping is virtual, so a derived adapter can replace
    /// single mappings and leave the others alone.
    /// </summary>
    public class ManagerAdapter_1_0_0 : ManagerAdapter
    {
        /// <summary>
        /// Chains to the transaction constructor with null, so MinVersion and Parser are set the
        /// same way as in the other constructor.
        /// </summary>
        public ManagerAdapter_1_0_0() : this (null)
        {
            
        }

        /// <summary>
        /// MinVersion marks the lowest agent protocol this adapter maps, and the parser is bound to
        /// this instance so that parsed data comes back through these overloads.
        /// </summary>
        public ManagerAdapter_1_0_0(DaoTransaction transaction) : base (transaction)
        {
            this.MinVersion = new Version(1, 0, 0);
            this.Parser = new WrapParserV1(this);
        }

        /// <summary>
        /// Copies a reported agent's identity, version and state data onto its stored record.
        /// Returns false, with the record possibly half-updated, if any step throws.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, AgentInfo agentDto)
        {
            // ret starts false and turns true only after the last assignment, so an exception part
            // way through leaves it false.
            bool ret = false;
            try
            {
                // Identity and address fields are copied as reported, nulls included, so a missing
                // value clears the stored one.
                agentPoco.MachineName = agentDto.MachineName;
                agentPoco.IpAddress = agentDto.IpAddress;
                agentPoco.NetworkAddress = agentDto.NetworkAddress;
                agentPoco.MacAddress = agentDto.MacAddress;
                agentPoco.AgentStartDate = agentDto.AgentStartDate;

                // A null network list keeps the stored networks. A non-null list, even an empty
                // one, replaces them all.
                if (agentDto.Networks != null)
                {
                    // Collects the records that will form the new network set, in the order the
                    // agent reported them.
                    List<NetworkPoco> networks = new List<NetworkPoco>();
                    foreach (var network in agentDto.Networks)
                    {
                        string settingId = network.SettingId;
                        // Existing network records are matched by SettingId and updated in place,
                        // so their stored identity is kept. Unmatched entries become new records.
                        if (agentPoco.Networks.Any(x => x.SettingId == settingId))
                        {
                            NetworkPoco networkPoco = agentPoco.Networks.FirstOrDefault(x => x.SettingId == settingId);
                            if (networkPoco != null)
                            {
                                // Only the address fields are refreshed. Other fields on the
                                // matched record, such as gateway, DNS or DHCP from an inventory
                                // load, stay as they were.
                                networkPoco.IpAddress = network.IpAddress;
                                networkPoco.MacAddress = network.MacAddress;
                                networkPoco.Netmask = network.Netmask;
                                networkPoco.NetworkAddress = network.NetworkAddress;
                                networkPoco.SettingId = network.SettingId;
                                networks.Add(networkPoco);
                            }
                        }
                        else
                        {
                            // A new record gets only the five fields the report carries. Gateway,
                            // DNS and DHCP stay at their defaults until an inventory load fills
                            // them.
                            networks.Add(new NetworkPoco()
                            {
                                IpAddress = network.IpAddress,
                                MacAddress = network.MacAddress,
                                Netmask = network.Netmask,
                                NetworkAddress = network.NetworkAddress,
                                SettingId = network.SettingId,
                            });
                        }
                    }

                    // The collection is cleared and refilled rather than reassigned, so the mapped
                    // collection instance stays the same and records no longer reported drop out
                    // of it.
                    agentPoco.Networks.Clear();
                    // Example: stored networks with SettingIds a and b and a report with b and c.
                    // Record b is updated in place, c is created, and a is dropped.
                    foreach (var item in networks)
                    {
                        agentPoco.Networks.Add(item);
                    }                     
                }

                agentPoco.PlatformVersion = agentDto.PlatformVersion;
                agentPoco.DeviceAgentVersion = agentDto.DeviceAgentVersion != null ?
                                                   new Version(agentDto.DeviceAgentVersion).ToString() : string.Empty;
                agentPoco.DeviceAgentVersion = agentDto.DeviceAgentVersion;
                // A missing profile version is stored as an empty string rather than null. A
                // present one is stored as its Version.ToString text, so version 1.2.3 becomes
                // "1.2.3".
                agentPoco.ProfilVersion = ((agentDto.ProfilVersion != null) ? agentDto.ProfilVersion.ToString() : string.Empty);

                agentPoco.DotNetFrameworkVersion = agentDto.DotNetFrameworkVersion;
                // The image version follows the same rule: an empty string when absent, otherwise
                // the version text.
                agentPoco.ImageVersion = ((agentDto.ImageVersion != null) ? agentDto.ImageVersion.ToString() : string.Empty);

                // The write filter state follows the report even while the device is in
                // persistence, unlike the filter type and the shell below.
                agentPoco.WriteFilterState = agentDto.WriteFilterState;
                // While the device reports that it is in persistence, the stored write filter type
                // and default shell are kept, and only the other fields follow the report.
                if (!agentDto.IsInPersistance)
                {
                    agentPoco.WriteFilterType = agentDto.WriteFilterType;
                }               
                if (!agentDto.IsInPersistance)
                {
                    agentPoco.DefaultShell = agentDto.DefaultShell;
                }
                
                // The persistence flag is stored after the two checks above, and those checks read
                // it from the report, not from the record.
                agentPoco.IsInPersistance = agentDto.IsInPersistance;
                agentPoco.SynchronisationEnabled = agentDto.SynchronisationEnabled;

                // Device start date, agent URL and the local-server flag follow the report as
                // given.
                agentPoco.DeviceStartDate = agentDto.DeviceStartDate;
                agentPoco.AgentUrl = agentDto.AgentUrl;
                agentPoco.IsLocalServer = agentDto.IsLocalServer;
                // Always set to true on every report, whatever the agent sends.
                agentPoco.WriteFiltersAvailable = true;

                // Blank or whitespace-only tags are stored as null, so an empty tag and a missing
                // tag look the same in the store.
                if (agentDto.CustomTags != null)
                {
                    agentPoco.Tag1 = string.IsNullOrWhiteSpace(agentDto.CustomTags.Tag1) ? null : agentDto.CustomTags.Tag1;
                    agentPoco.Tag2 = string.IsNullOrWhiteSpace(agentDto.CustomTags.Tag2) ? null : agentDto.CustomTags.Tag2;
                    agentPoco.Tag3 = string.IsNullOrWhiteSpace(agentDto.CustomTags.Tag3) ? null : agentDto.CustomTags.Tag3;
                    agentPoco.Tag4 = string.IsNullOrWhiteSpace(agentDto.CustomTags.Tag4) ? null : agentDto.CustomTags.Tag4;
                    agentPoco.Tag5 = string.IsNullOrWhiteSpace(agentDto.CustomTags.Tag5) ? null : agentDto.CustomTags.Tag5;

                    agentPoco.TagAuto1 = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto1) ? null : agentDto.CustomTags.TagAuto1;
                    agentPoco.TagAuto1Command = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto1Cmd) ? null : agentDto.CustomTags.TagAuto1Cmd;
                    agentPoco.TagAuto2 = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto2) ? null : agentDto.CustomTags.TagAuto2;
                    agentPoco.TagAuto2Command = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto2Cmd) ? null : agentDto.CustomTags.TagAuto2Cmd;
                    agentPoco.TagAuto3 = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto3) ? null : agentDto.CustomTags.TagAuto3;
                    agentPoco.TagAuto3Command = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto3Cmd) ? null : agentDto.CustomTags.TagAuto3Cmd;
                    agentPoco.TagAuto4 = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto4) ? null : agentDto.CustomTags.TagAuto4;
                    agentPoco.TagAuto4Command = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto4Cmd) ? null : agentDto.CustomTags.TagAuto4Cmd;
                    agentPoco.TagAuto5 = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto5) ? null : agentDto.CustomTags.TagAuto5;
                    agentPoco.TagAuto5Command = string.IsNullOrWhiteSpace(agentDto.CustomTags.TagAuto5Cmd) ? null : agentDto.CustomTags.TagAuto5Cmd;
                }

                // InventoryEnabled is also written by the agent configuration loaders, so the
                // value from whichever load runs last is the one kept.
                agentPoco.InventoryEnabled = agentDto.InventoryEnabled;

                ret = true;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Maps a list of agent records. A null list returns false and leaves result untouched.
        /// Otherwise one model is added per record, even when that record's mapping fails, and the
        /// result is true only if all records map.
        /// </summary>
        protected virtual bool ExtractModel(IList<AgentPoco> agentPoco, ref IList<AgentInfo> result)
        {
            // ret stays true for an empty list, so zero records map to an empty result and true.
            bool ret = true;
            if (agentPoco == null)
            {
                ret=false;
            }
            else
            {
                if (result == null)
                {
                    // The capacity only sizes a newly created list. A list supplied by the caller
                    // is appended to, never cleared.
                    result = new List<AgentInfo>(agentPoco.Count);
                }

                foreach (var poco in agentPoco)
                {
                    // Each record gets a fresh model, so the single-record overload fills it
                    // instead of creating one. A record that fails still adds its partly filled
                    // model.
                    var info = new AgentInfo();
                    ret &= ExtractModel(poco, ref info);
                    result.Add(info);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the transfer view of an agent. Each network entry takes the agent's machine name
        /// as its host name. Version strings are parsed back into Version objects, so a stored
        /// value that is not a valid version string throws.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref AgentInfo result)
        {
            // A null agentPoco returns false and leaves result as passed in, which may be null.
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new AgentInfo();
                }
                // Only tags 1 and 2 and their auto-commands go into this view. The full set is
                // mapped by the CustomTags overload further down.
                var cTags = new CustomTags()
                {
                    Tag1 = agentPoco.Tag1,
                    Tag2 = agentPoco.Tag2,
                    Tag3 = agentPoco.Tag3,
                    Tag4 = agentPoco.Tag4,
                    Tag5 = agentPoco.Tag5,
                    TagAuto1 = agentPoco.TagAuto1,
                    TagAuto1Cmd = agentPoco.TagAuto1Command,
                    TagAuto2 = agentPoco.TagAuto2,
                    TagAuto2Cmd = agentPoco.TagAuto2Command
                };
                // The tags object built above holds Tag1 to Tag5 and auto tags 1 and 2 with their
                // commands. Auto tags 3 to 5 and their commands are left unset in this view.
                var nList = new NetworksBaseModel();
                // Networks must not be null here. Each stored network gives one entry, in stored
                // order.
                foreach (var network in agentPoco.Networks)
                {
                    nList.Add(new NetworkBaseModel()
                    {
                        IpAddress = network.IpAddress,
                        MacAddress = network.MacAddress,
                        Netmask = network.Netmask,
                        NetworkAddress = network.NetworkAddress,
                        Hostname = agentPoco.MachineName,
                        SettingId = network.SettingId
                    });
                }
                result.AgentStartDate = agentPoco.AgentStartDate;
                // HelloDate is taken from the record's creation date.
                result.HelloDate = agentPoco.CreateDate;
                result.AgentIdentifier = agentPoco.AgentIdentifier;
                result.MachineName = agentPoco.MachineName;
                result.Networks = nList;
                // The agent version is passed through as stored text, while the profile and image
                // versions are parsed into Version objects below.
                result.DeviceAgentVersion = agentPoco.DeviceAgentVersion;
                result.PlatformVersion = agentPoco.PlatformVersion;
                result.DotNetFrameworkVersion = agentPoco.DotNetFrameworkVersion;
                result.WriteFilterState = agentPoco.WriteFilterState;
                result.WriteFilterType = agentPoco.WriteFilterType;
                result.DefaultShell = agentPoco.DefaultShell;
                result.IsInPersistance = agentPoco.IsInPersistance;
                result.SynchronisationEnabled = agentPoco.SynchronisationEnabled;
                result.CustomTags = cTags;
                result.WriteFiltersAvailable = agentPoco.WriteFiltersAvailable;
                result.InventoryEnabled = agentPoco.InventoryEnabled;
                // Example: a stored "2.1.0" becomes Version 2.1.0. A null string leaves that
                // property on the model untouched.
                if (agentPoco.ProfilVersion != null)
                {
                    result.ProfilVersion = new Version(agentPoco.ProfilVersion);
                }
                if (agentPoco.ImageVersion != null)
                {
                    result.ImageVersion = new Version(agentPoco.ImageVersion);
                }
            }

            return ret;
        }

        /// <summary>
        /// Fills only Hostname from MachineName and creates result when it is null. agentPoco must
        /// not be null.
        /// </summary>
        protected virtual void ExtractModel(AgentPoco agentPoco, ref ConfigurationHostnameModel result)
        {
            if (result == null)
            {
                result = new ConfigurationHostnameModel();
            }

            result.Hostname = agentPoco.MachineName;
        }

        /// <summary>
        /// Writes the hostname into MachineName. A failure is only logged, and the void return
        /// gives the caller no way to see it.
        /// </summary>
        protected virtual void LoadEntity(AgentPoco agentPoco, ConfigurationHostnameModel hostnameDto)
        {
            try
            {
                agentPoco.MachineName = hostnameDto.Hostname;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Writes the five agent timing and port settings through the base-type view. Both
        /// arguments must be non-null. Otherwise nothing is written, the nulls are logged and false
        /// is returned.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, AgentConfigurationModel agentConfigDto)
        {
            bool ret = true;

            if (agentPoco != null && agentConfigDto != null)
            {
                // The casts select the base-type properties, in case the derived model hides them.
                agentPoco.SynchronisationPort = ((AgentConfigurationBase)agentConfigDto).SynchronisationPort;
                agentPoco.EnlistmentPort = ((AgentConfigurationBase)agentConfigDto).EnlistmentPort;
                agentPoco.PulseDelay = ((AgentConfigurationBase)agentConfigDto).PulseDelay;
                agentPoco.HelloSleepMax = ((AgentConfigurationBase)agentConfigDto).HelloSleepMax;
                agentPoco.InventoryEnabled = ((AgentConfigurationBase)agentConfigDto).InventoryEnabled;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},agentConfigDto is null ? : {1}", agentPoco == null,
                              agentConfigDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Same five fields as the overload above, read directly. A caller whose model is
        /// statically an AgentConfigurationModel binds to that overload instead, because it is the
        /// more specific parameter type.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, AgentConfigurationBase agentConfigDto)
        {
            bool ret = true;

            if (agentPoco != null && agentConfigDto != null)
            {
                agentPoco.SynchronisationPort = agentConfigDto.SynchronisationPort;
                agentPoco.EnlistmentPort = agentConfigDto.EnlistmentPort;
                agentPoco.PulseDelay = agentConfigDto.PulseDelay;
                agentPoco.HelloSleepMax = agentConfigDto.HelloSleepMax;
                agentPoco.InventoryEnabled = agentConfigDto.InventoryEnabled;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},AgentConfigurationBase is null ? : {1}", agentPoco == null,
                              agentConfigDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Fills the configuration model through its base type, so both overloads map the same five
        /// fields.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref AgentConfigurationModel result)
        {
            // The derived model is created here because the base overload creates a model only
            // when given null. Passing this instance up keeps result of the derived type.
            if (result == null)
            {
                result = new AgentConfigurationModel();
            }

            AgentConfigurationBase agentConfig = result;

            // Returns the base overload's flag. result already points at the same instance, so
            // nothing needs to be copied back.
            return this.ExtractModel(agentPoco, ref agentConfig);
        }

        protected virtual bool ExtractModel(AgentPoco agentPoco, ref AgentConfigurationBase result)
        {
            // Unlike most extractors here, result is created before the null check, so a null
            // agentPoco yields an empty model together with false.
            bool ret = true;

            if (result == null)
            {
                result = new AgentConfigurationBase();
            }

            if (agentPoco != null)
            {
                result.EnlistmentPort = agentPoco.EnlistmentPort;
                result.PulseDelay = agentPoco.PulseDelay;
                result.SynchronisationPort = agentPoco.SynchronisationPort;
                result.HelloSleepMax = agentPoco.HelloSleepMax;
                result.InventoryEnabled = agentPoco.InventoryEnabled;
            }
            else
            {
                _logger.Error("ExtractModel AgentPoco to AgentConfigurationBase  :: agentPoco is null");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Copies all fifteen tag fields as given. Blank values are stored as they are, unlike the
        /// agent report loader, which turns blank tags into null.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, CustomTags customTags)
        {
            bool ret = true;

            if (agentPoco != null && customTags != null)
            {
                agentPoco.Tag1 = customTags.Tag1;
                agentPoco.Tag2 = customTags.Tag2;
                agentPoco.Tag3 = customTags.Tag3;
                agentPoco.Tag4 = customTags.Tag4;
                agentPoco.Tag5 = customTags.Tag5;
                agentPoco.TagAuto1 = customTags.TagAuto1;
                agentPoco.TagAuto1Command = customTags.TagAuto1Cmd;
                agentPoco.TagAuto2 = customTags.TagAuto2;
                agentPoco.TagAuto2Command = customTags.TagAuto2Cmd;
                agentPoco.TagAuto3 = customTags.TagAuto3;
                agentPoco.TagAuto3Command = customTags.TagAuto3Cmd;
                agentPoco.TagAuto4 = customTags.TagAuto4;
                agentPoco.TagAuto4Command = customTags.TagAuto4Cmd;
                agentPoco.TagAuto5 = customTags.TagAuto5;
                agentPoco.TagAuto5Command = customTags.TagAuto5Cmd;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},CustomTags is null ? : {1}", agentPoco == null,
                              customTags == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Mirror of the loader above. All five tags and all five auto tags with their commands are
        /// copied, fifteen fields in all.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref CustomTags result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new CustomTags();
                }
                result.Tag1 = agentPoco.Tag1;
                result.Tag2 = agentPoco.Tag2;
                result.Tag3 = agentPoco.Tag3;
                result.Tag4 = agentPoco.Tag4;
                result.Tag5 = agentPoco.Tag5;
                result.TagAuto1 = agentPoco.TagAuto1;
                result.TagAuto1Cmd = agentPoco.TagAuto1Command;
                result.TagAuto2 = agentPoco.TagAuto2;
                result.TagAuto2Cmd = agentPoco.TagAuto2Command;
                result.TagAuto3 = agentPoco.TagAuto3;
                result.TagAuto3Cmd = agentPoco.TagAuto3Command;
                result.TagAuto4 = agentPoco.TagAuto4;
                result.TagAuto4Cmd = agentPoco.TagAuto4Command;
                result.TagAuto5 = agentPoco.TagAuto5;
                result.TagAuto5Cmd = agentPoco.TagAuto5Command;
            }

            return ret;
        }

        /// <summary>
        /// Same fifteen tag fields as the CustomTags overload, read from the underscore-named
        /// properties of the inventory tag model.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationTagInventoryModel customTags)
        {
            bool ret = true;

            if (agentPoco != null && customTags != null)
            {
                agentPoco.Tag1 = customTags.Tag_1;
                agentPoco.Tag2 = customTags.Tag_2;
                agentPoco.Tag3 = customTags.Tag_3;
                agentPoco.Tag4 = customTags.Tag_4;
                agentPoco.Tag5 = customTags.Tag_5;
                agentPoco.TagAuto1 = customTags.TagAuto_1;
                agentPoco.TagAuto1Command = customTags.TagAuto_1_Command;
                agentPoco.TagAuto2 = customTags.TagAuto_2;
                agentPoco.TagAuto2Command = customTags.TagAuto_2_Command;
                agentPoco.TagAuto3 = customTags.TagAuto_3;
                agentPoco.TagAuto3Command = customTags.TagAuto_3_Command;
                agentPoco.TagAuto4 = customTags.TagAuto_4;
                agentPoco.TagAuto4Command = customTags.TagAuto_4_Command;
                agentPoco.TagAuto5 = customTags.TagAuto_5;
                agentPoco.TagAuto5Command = customTags.TagAuto_5_Command;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},CustomTags is null ? : {1}", agentPoco == null,
                              customTags == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reverse of the loader above, written onto the underscore-named properties. A null
        /// agentPoco leaves result as passed in.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationTagInventoryModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationTagInventoryModel();
                }
                result.Tag_1 = agentPoco.Tag1;
                result.Tag_2 = agentPoco.Tag2;
                result.Tag_3 = agentPoco.Tag3;
                result.Tag_4 = agentPoco.Tag4;
                result.Tag_5 = agentPoco.Tag5;
                result.TagAuto_1 = agentPoco.TagAuto1;
                result.TagAuto_1_Command = agentPoco.TagAuto1Command;
                result.TagAuto_2 = agentPoco.TagAuto2;
                result.TagAuto_2_Command = agentPoco.TagAuto2Command;
                result.TagAuto_3 = agentPoco.TagAuto3;
                result.TagAuto_3_Command = agentPoco.TagAuto3Command;
                result.TagAuto_4 = agentPoco.TagAuto4;
                result.TagAuto_4_Command = agentPoco.TagAuto4Command;
                result.TagAuto_5 = agentPoco.TagAuto5;
                result.TagAuto_5_Command = agentPoco.TagAuto5Command;
            }

            return ret;
        }

        /// <summary>
        /// Copies the five mouse settings: hand, double-click speed, cursor speed, shadow and
        /// hiding while typing. Both arguments must be non-null.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationMouseModel mouseDto)
        {
            bool ret = true;
            if (agentPoco != null && mouseDto != null)
            {
                agentPoco.MouseRightHand = mouseDto.RightHand;
                agentPoco.MouseDblClickSpeed = mouseDto.DblClickSpeed;
                agentPoco.MouseCursorSpeed = mouseDto.CursorSpeed;
                agentPoco.MouseCursorShadow = mouseDto.CursorShadow;
                agentPoco.MouseHideCursorWhenTyping = mouseDto.HideCursorWhenTyping;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},ConfigurationMouseModel is null ? : {1}", agentPoco == null,
                              mouseDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads back the five mouse settings stored by the loader above.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationMouseModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationMouseModel();
                }
                result.RightHand = agentPoco.MouseRightHand;
                result.DblClickSpeed = agentPoco.MouseDblClickSpeed;
                result.CursorSpeed = agentPoco.MouseCursorSpeed;
                result.CursorShadow = agentPoco.MouseCursorShadow;
                result.HideCursorWhenTyping = agentPoco.MouseHideCursorWhenTyping;
            }

            return ret;
        }

        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationKeyboardModel keyboardDto)
        {
            bool ret = true;

            if (agentPoco != null && keyboardDto != null)
            {
                // A single stored language field holds either the Windows or the Linux id, chosen
                // by the agent's OS. For other platforms only the repeat and blink values are
                // stored.
                if (agentPoco.IsWindows)
                {
                    agentPoco.KeyboardLanguage = keyboardDto.LanguageIdWindows;
                }
                else if (agentPoco.IsLinux)
                {
                    agentPoco.KeyboardLanguage = keyboardDto.LanguageIdLinux;
                }
                // Repeat delay, repeat rate and cursor blink rate are stored for every platform,
                // whatever the OS flags say.
                agentPoco.KeyboardRepeatDelay = keyboardDto.RepeatDelay;
                agentPoco.KeyboardRepeatRate = keyboardDto.RepeatRate;
                agentPoco.KeyboardCursorBlinkRate = keyboardDto.CursorBlinkRate;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},ConfigurationKeyboardModel is null ? : {1}",
                              agentPoco == null, keyboardDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Only the language property for the agent's OS is set from the single stored field. The
        /// other one keeps whatever result already held, which is the default for a newly created
        /// model.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationKeyboardModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationKeyboardModel();
                }
                if (agentPoco.IsWindows)
                {
                    result.LanguageIdWindows = agentPoco.KeyboardLanguage;
                }
                else if (agentPoco.IsLinux)
                {
                    result.LanguageIdLinux = agentPoco.KeyboardLanguage;
                }
                // As on the load side, the three timing values are read back for every platform.
                result.RepeatDelay = agentPoco.KeyboardRepeatDelay;
                result.RepeatRate = agentPoco.KeyboardRepeatRate;
                result.CursorBlinkRate = agentPoco.KeyboardCursorBlinkRate;
            }

            return ret;
        }

        /// <summary>
        /// Copies one display mode and stores BitColor in Color. The merge below also uses this to
        /// fill a temporary record whose values are then compared with the stored ones.
        /// </summary>
        protected virtual bool LoadEntity(DisplayPoco displayPoco, DisplayMode displayDto)
        {
            bool ret = true;
            if (displayPoco != null && displayDto != null)
            {
                displayPoco.Height = displayDto.Height;
                displayPoco.Width = displayDto.Width;
                displayPoco.Frequency = displayDto.Frequency;
                displayPoco.Color = displayDto.BitColor;
                displayPoco.ExtendType = displayDto.ExtendType;
            }
            else
            {
                _logger.Error("displayPoco is null ? : {0},displayDto is null ? : {1}", displayPoco == null,
                              displayDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Only the current display is exported, flagged Current. The other stored modes are not
        /// part of this model.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationDisplayModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationDisplayModel();
                }

                // With no current display, result stays empty and true is still returned.
                if (agentPoco.DisplayCurrent != null)
                {
                    var displayMode = new DisplayMode();
                    displayMode.Current = true;
                    displayMode.Height = agentPoco.DisplayCurrent.Height;
                    displayMode.Width = agentPoco.DisplayCurrent.Width;
                    displayMode.Frequency = agentPoco.DisplayCurrent.Frequency;
                    try
                    {
                        // The stored colour is narrowed to short. If this throws, the error is
                        // logged and the mode is still added without a bit depth.
                        displayMode.BitColor = ((short) agentPoco.DisplayCurrent.Color);
                    }
                    catch (Exception e)
                    {
                        this._logger.Error("ConfigurationDisplayModel Error : {0}", e.Message);
                    }

                    displayMode.ExtendType = agentPoco.DisplayCurrent.ExtendType;

                    result.Add(displayMode);
                }
            }

            return ret;
        }

        /// <summary>
        /// Copies one stored display into a mode without touching Current, so only the
        /// ConfigurationDisplayModel extractor flags a mode as current.
        /// </summary>
        protected virtual bool ExtractModel(DisplayPoco displayPoco, ref DisplayMode result)
        {
            bool ret = true;

            if (displayPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DisplayMode();
                }

                result.Height = displayPoco.Height;
                result.Width = displayPoco.Width;
                result.Frequency = displayPoco.Frequency;
                result.BitColor = (short) displayPoco.Color;
                result.ExtendType = displayPoco.ExtendType;
            }
            return ret;
        }

        /// <summary>
        /// Merges reported display modes into the agent's list. A mode is new when no stored
        /// display has the same colour, frequency, height and width. Matching modes only update the
        /// extend type and the current flag. Stored modes that are not reported are kept.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, IModelList<DisplayMode> displayDto)
        {
            bool ret = true;
            if (agentPoco != null && displayDto != null)
            {
                // A null display list is replaced by an empty one, so the match below always has a
                // list to search.
                if (agentPoco.Displays == null)
                {
                    agentPoco.Displays = new List<DisplayPoco>();
                }

                foreach (DisplayMode displayMode in displayDto)
                {
                    var displayPoco = new DisplayPoco();
                    // The mode is loaded into a temporary record first, so the match below
                    // compares values as they would be stored.
                    ret &= this.LoadEntity(displayPoco, displayMode);

                    // The null check comes after the load. A null mode has therefore already made
                    // the load log and set ret to false, and it is then skipped.
                    if (displayMode != null)
                    {
                        // ExtendType is not part of the match, so a mode that differs only in
                        // extend type updates the existing entry instead of being added.
                        bool match = agentPoco.Displays.Any(x => x.Color == displayPoco.Color &&
                                                                 x.Frequency == displayPoco.Frequency &&
                                                                 x.Height == displayPoco.Height &&
                                                                 x.Width == displayPoco.Width);
                        // Example: a stored 1920x1080 display at 60 Hz and 32 bit. A report of
                        // 1280x1024 at 60 Hz and 32 bit adds a record. A report of 1920x1080 at
                        // the same rate and depth with another extend type goes to the update
                        // branch.
                        if (match == false)
                        {
                            agentPoco.Displays.Add(displayPoco);
                            if (displayMode.Current)
                            {
                                // Only a newly added mode can become current here. An existing
                                // mode is made current by the update overload.
                                agentPoco.DisplayCurrent = displayPoco;
                            }                            
                        }
                        else
                        {
                            // The single-mode overload searches the list again with the same four
                            // values and updates that stored record, not the temporary one built
                            // above.
                            ret &= this.LoadEntity(agentPoco, displayMode);
                        }
                    }
                }
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},displayDto is null ? : {1}", agentPoco == null,
                              displayDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Updates the stored display that matches colour, frequency, height and width. If more
        /// than one stored display matches, SingleOrDefault throws. No match changes nothing and
        /// still returns true.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, DisplayMode displayModeDto)
        {
            bool ret = true;
            // Unlike the list overload, this one does not create a null Displays list. It logs and
            // returns false instead.
            if (agentPoco != null && displayModeDto != null && agentPoco.Displays != null)
            {
                var current = agentPoco.Displays.SingleOrDefault(d => d.Color == displayModeDto.BitColor &&
                                                                      d.Frequency == displayModeDto.Frequency &&
                                                                      d.Height == displayModeDto.Height &&
                                                                      d.Width == displayModeDto.Width);
                if (current != null)
                {
                    // Only the extend type and the current flag change here, because the four
                    // matching values are the identity of the mode.
                    current.ExtendType = displayModeDto.ExtendType;
                    if (displayModeDto.Current)
                    {
                        // A mode reported as not current never clears DisplayCurrent, so the
                        // current display changes only when another mode is flagged as current.
                        agentPoco.DisplayCurrent = current;
                    }
                }
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},displayModeDto is null ? : {1}", agentPoco == null,
                              displayModeDto == null);
                if (agentPoco != null && (agentPoco.Displays == null))
                {
                    _logger.Error("Error : agentPoco.Displays is null !!");
                }
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Copies the seven FTP update settings. The password is stored as given, unlike connection
        /// passwords, which pass through EncryptString.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, FtpUpdateModel ftpUpdateDto)
        {
            bool ret = true;
            if (agentPoco != null && ftpUpdateDto != null)
            {
                agentPoco.FtpAddress = ftpUpdateDto.Address;
                agentPoco.FtpPort = ftpUpdateDto.Port;
                agentPoco.FtpLogin = ftpUpdateDto.Login;
                agentPoco.FtpPassword = ftpUpdateDto.Password;
                agentPoco.FtpPath = ftpUpdateDto.Path;
                agentPoco.FtpAction = ftpUpdateDto.Action;
                agentPoco.FtpUpdateAutoEnabled = ftpUpdateDto.FtpUpdateAutoEnabled;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},ftpUpdateDto is null ? : {1}", agentPoco == null,
                              ftpUpdateDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the FTP settings exactly as stored, password included.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref FtpUpdateModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new FtpUpdateModel();
                }

                result.Address = agentPoco.FtpAddress;
                result.Port = agentPoco.FtpPort;
                result.Login = agentPoco.FtpLogin;
                result.Password = agentPoco.FtpPassword;
                result.Path = agentPoco.FtpPath;
                result.Action = agentPoco.FtpAction;
                result.FtpUpdateAutoEnabled = agentPoco.FtpUpdateAutoEnabled;
            }

            return ret;
        }

        /// <summary>
        /// Copies the device account and its password policy flags. The password is stored as
        /// given.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, DeviceAccountModel userDto)
        {
            bool ret = true;
            if (agentPoco != null && userDto != null)
            {
                agentPoco.UserAccount = userDto.UserAccount;
                agentPoco.UserPassword = userDto.Password;
                agentPoco.UserChangePasswordAtLogon = userDto.ChangePasswordAtLogon;
                agentPoco.UserPasswordCannotChange = userDto.CannotChangePassword;
                agentPoco.UserPasswordNeverExpires = userDto.PasswordNeverExpires;
                agentPoco.UserDisabled = userDto.AccountDisabled;
                agentPoco.UserChangePassword = userDto.ChangePassword;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},userDto is null ? : {1}", agentPoco == null,
                              userDto == null);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reverse of the account loader. The stored password goes back into the model unchanged.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref DeviceAccountModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DeviceAccountModel();
                }

                result.UserAccount = agentPoco.UserAccount;
                result.Password = agentPoco.UserPassword;
                result.ChangePasswordAtLogon = agentPoco.UserChangePasswordAtLogon;
                result.CannotChangePassword = agentPoco.UserPasswordCannotChange;
                result.PasswordNeverExpires = agentPoco.UserPasswordNeverExpires;
                result.AccountDisabled = agentPoco.UserDisabled;
                result.ChangePassword = agentPoco.UserChangePassword;
            }

            return ret;
        }

        /// <summary>
        /// Copies the two USB storage flags: storage disabled and storage read only.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, UsbModel usbStorageDto)
        {
            bool ret = true;
            if (agentPoco != null && usbStorageDto != null)
            {
                agentPoco.UsbStorageDisable = usbStorageDto.DisableUsbStorage;
                agentPoco.UsbStorageReadOnly = usbStorageDto.UsbStorageReadOnly;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},usbStorageDto is null ? : {1}", agentPoco == null,
                              usbStorageDto == null);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads back the two USB storage flags.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref UsbModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new UsbModel();
                }

                result.DisableUsbStorage = agentPoco.UsbStorageDisable;
                result.UsbStorageReadOnly = agentPoco.UsbStorageReadOnly;
            }

            return ret;
        }

        /// <summary>
        /// Copies the RAM drive letter, size and success flag. The size is stored without any unit
        /// conversion.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, RamDriveModel ramDriveDto)
        {
            bool ret = true;
            if (agentPoco != null && ramDriveDto != null)
            {
                agentPoco.RamDriveLetter = ramDriveDto.DriveLetter;
                agentPoco.RamDriveSize = ramDriveDto.DiskSize;
                agentPoco.RamDriveSuccess = ramDriveDto.Success;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},ramDriveDto is null ? : {1}", agentPoco == null,
                              ramDriveDto == null);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads back the RAM drive letter, size and success flag.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref RamDriveModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new RamDriveModel();
                }

                result.DriveLetter = agentPoco.RamDriveLetter;
                result.DiskSize = agentPoco.RamDriveSize;
                result.Success = agentPoco.RamDriveSuccess;
            }

            return ret;
        }

        /// <summary>
        /// Only validates the arguments. Name, position and resource are not written from this
        /// model.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationWallpaperModel wallpaperDto)
        {
            bool ret = true;
            // A non-null pair returns true even though nothing is copied.
            if (agentPoco == null || wallpaperDto == null)
            {
                _logger.Error("agentPoco is null ? : {0},wallpaperDto is null ? : {1}", agentPoco == null,
                              wallpaperDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// The name and position are set before resolving the resource. A missing resource returns
        /// false with those fields already filled in.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationWallpaperModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationWallpaperModel();
                }

                // Name and position come straight from the record, before the resource lookup.
                result.Name = agentPoco.WallpaperName;
                result.Position = agentPoco.WallpaperPosition;
                // The model is viewed as IModelTransfer so the shared resource extractor can write
                // hash, name, GUID, id and size onto it. A null WallpaperResources makes that step
                // return false.
                IModelTransfer resourceDto = result;

                ret = this.ExtractModel(agentPoco.WallpaperResources, ref resourceDto);
                // The cast back keeps result typed. The resource extractor in this class does not
                // replace the instance, so this normally yields the same object.
                result = resourceDto as ConfigurationWallpaperModel;
            }

            return ret;
        }

        /// <summary>
        /// The boot screen resource is assigned only when resolving it succeeds, otherwise the
        /// previous resource is kept.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationBootScreenModel bootscreenDto)
        {
            bool ret = true;
            if (agentPoco != null && bootscreenDto != null)
            {
                // The name is written before the resource is resolved, so it is kept even when the
                // resource step fails.
                agentPoco.BootscreenName = bootscreenDto.Name;
                // An existing resource record is reused, so an unchanged GUID leaves it alone.
                // Otherwise a blank record is passed in.
                FileBasePoco fileBasePoco = agentPoco.BootscreenResources ?? new FileBasePoco();

                ret = this.LoadEntity(ref fileBasePoco, bootscreenDto);
                // For a model with an empty GUID, the resolver nulls the reference and still
                // returns true, so the boot screen resource is cleared to null.
                if (ret)
                {
                    agentPoco.BootscreenResources = fileBasePoco;
                }
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},bootscreenDto is null ? : {1}", agentPoco == null,
                              bootscreenDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationBootScreenModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationBootScreenModel();
                }

                // The name is set first, so a missing resource still returns the name together
                // with false.
                result.Name = agentPoco.BootscreenName;

                IModelTransfer resourceDto = result;

                // Resource metadata is written onto the same model instance through its
                // IModelTransfer view.
                ret = this.ExtractModel(agentPoco.BootscreenResources, ref resourceDto);
                result = resourceDto as ConfigurationBootScreenModel;
            }

            return ret;
        }

        /// <summary>
        /// Copies the four proxy settings: enabled flag, server, port and local-address bypass.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationProxyModel proxyDto)
        {
            bool ret = true;
            if (agentPoco != null && proxyDto != null)
            {
                agentPoco.ProxyEnable = proxyDto.ProxyEnable;
                agentPoco.ProxyServer = proxyDto.ProxyServer;
                agentPoco.ProxyPort = proxyDto.ProxyPort;
                agentPoco.ProxyOverrideLocal = proxyDto.ProxyOverrideLocal;
            }
            else
            {
                this._logger.Error("agentPoco is null ? : {0},proxyDto is null ? : {1}", agentPoco == null,
                                   proxyDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads back the four proxy settings.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationProxyModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationProxyModel();
                }

                result.ProxyEnable = agentPoco.ProxyEnable;
                result.ProxyServer = agentPoco.ProxyServer;
                result.ProxyPort = agentPoco.ProxyPort;
                result.ProxyOverrideLocal = agentPoco.ProxyOverrideLocal;
            }

            return ret;
        }

        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationSystemTimeModel systemTimeDto)
        {
            bool ret = true;
            if (agentPoco != null && systemTimeDto != null)
            {
                // The system time travels as DateTime ticks. Any Kind on the value is lost.
                agentPoco.SystemDateTime = new DateTime(systemTimeDto.SystemTime);
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},systemTimeDto is null ? : {1}", agentPoco == null,
                              systemTimeDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationSystemTimeModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationSystemTimeModel();
                }

                // Ticks count 100-nanosecond units, so the model carries the exact stored value
                // with no time zone attached.
                result.SystemTime = agentPoco.SystemDateTime.Ticks;
            }

            return ret;
        }

        /// <summary>
        /// Stores only the code that matches the agent's OS. An agent that is neither Windows nor
        /// Linux keeps its zone and still returns true. A missing CurrentTimeZone returns false.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationTimeZoneModel timeZoneDto)
        {
            bool ret = true;
            if (agentPoco != null && timeZoneDto != null)
            {
                if (timeZoneDto.CurrentTimeZone != null)
                {
                    // Windows agents store the Windows code and Linux agents the Linux code. The
                    // other code in the model is ignored.
                    if (agentPoco.IsWindows)
                    {
                        agentPoco.CurrentTimeZone = timeZoneDto.CurrentTimeZone.WindowsCode;
                    }
                    else if (agentPoco.IsLinux)
                    {
                        agentPoco.CurrentTimeZone = timeZoneDto.CurrentTimeZone.LinuxCode;
                    }
                }
                else
                {
                    _logger.Error("timeZoneDto.CurrentTimeZone is not defined");
                    ret = false;
                }
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},timeZoneDto is null ? : {1}", agentPoco == null,
                              timeZoneDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationTimeZoneModel result)
        {
            bool ret = true;

            if (agentPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationTimeZoneModel();
                }

                // The title is filled with the raw zone code, because the record does not hold a
                // display name.
                if (agentPoco.IsWindows)
                {
                    // Only the code for the agent's OS is filled. An agent that is neither leaves
                    // CurrentTimeZone as it was on result.
                    result.CurrentTimeZone = new TimeZoneModel
                    {
                        WindowsCode = agentPoco.CurrentTimeZone,
                        Title = agentPoco.CurrentTimeZone
                    };
                }
                else if (agentPoco.IsLinux)
                {
                    result.CurrentTimeZone = new TimeZoneModel
                    {
                        LinuxCode = agentPoco.CurrentTimeZone,
                        Title = agentPoco.CurrentTimeZone
                    };
                }
            }

            return ret;
        }

        /// <summary>
        /// Replaces the agent's whole connection set with the reported list. Connections named in
        /// the list are added, updated or removed according to their Action. Any stored connection
        /// not named, matched by name and type, is removed together with its cached resource file.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, ConfigurationConnectionsModel configurationConnectionsModel)
        {
            bool ret = true;
            // Unlike the single-connection overload, this one does not create a null Connections
            // list. It logs and returns false instead.
            if (poco != null && configurationConnectionsModel != null && poco.Connections != null)
            {
                // Collects the stored records that match reported connections, after each one has
                // been added or updated.
                var connectionsToKeep = new List<ApplicationProfilPoco>();
                foreach (var configurationConnectionModel in configurationConnectionsModel)
                {
                    if (configurationConnectionModel != null)
                    {
                        // we load what we have 
                        ret &= LoadEntity(poco, configurationConnectionModel);
                        // Name plus type is the identity of a connection. SingleOrDefault throws
                        // if two stored connections share both, so that pair must stay unique.
                        var connectToUpdate = poco.Connections.SingleOrDefault(app =>
                            app.ConnectionName == configurationConnectionModel.ConnectionName &&
                            app.ConnectionType == configurationConnectionModel.ConnectionType);
                        // A connection reported with Action Remove has already been dropped by the
                        // call above, so this lookup finds nothing and it is not kept.
                        if (connectToUpdate != null)
                        {
                            // Connections present in the report are set aside here so that the
                            // removal pass below leaves them alone.
                            connectionsToKeep.Add(connectToUpdate);
                        }
                    }
                    else
                    {
                        _logger.Error("LoadEntity : a configurationConnectionModel is null inside configurationConnectionsModel list");
                        ret = false;
                    }
                   
                }
                // other connections are removed
                var connectionsToRemove = new List<ApplicationProfilPoco>(poco.Connections.Except(connectionsToKeep));
                // Except yields the distinct stored records that are not kept. Copying them into a
                // new list first lets the loop remove from Connections while it iterates.
                foreach (var appProfilPoco in connectionsToRemove)
                {
                    // A null record in the removal list is logged and makes the result false, but
                    // the loop goes on with the rest.
                    if (appProfilPoco != null)
                    {
                        // Manager-owned resources are only unlinked, never deleted. The file
                        // belongs to the manager's repository, not to this connection.
                        if (appProfilPoco.Resource is FileManagerPoco)
                        {
                            appProfilPoco.Resource = null;
                        }
                        else
                        {
                            if (appProfilPoco.Resource != null)
                            {
                                // if connection is removed we should remove resource from agent cache
                                string fileManagerFolder = DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder();
                                // The cached file is named after the resource GUID inside the
                                // repository folder, so deleting that path removes exactly this
                                // resource's copy.
                                var fileManagerFullpath = Path.Combine(fileManagerFolder, appProfilPoco.Resource.Guid.ToString());
                                if (File.Exists(fileManagerFullpath))
                                {
                                    File.Delete(fileManagerFullpath);
                                }
                            }

                        }
                        
                        // The Contains check guards against an entry that an Action Remove in the
                        // loop above has already dropped.
                        if (poco.Connections.Contains(appProfilPoco))
                        {
                            poco.Connections.Remove(appProfilPoco);
                        }
                    }
                    else
                    {
                        _logger.Error("LoadEntity : a applicationProfilPoco is null inside List<ApplicationProfilPoco> connections");
                        ret = false;
                    }
                }
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},ramDriveDto is null ? : {1}", poco == null,
                              configurationConnectionsModel == null);
                if (poco != null && (poco.Connections == null))
                {
                    _logger.Error("agentPoco.Connecttions is NULL !");
                }
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Applies one connection change. Add creates or updates the connection found by name and
        /// type. Remove drops it and its cached file. Remove for a connection that does not exist,
        /// or any other Action, changes nothing and still returns true.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, ConfigurationConnectionModel configurationConnectionModel)
        {
            bool ret = true;
            if (poco != null && configurationConnectionModel != null)
            {
                // The list is created here so the Add path can always append.
                if (poco.Connections == null)
                {
                    poco.Connections = new List<ApplicationProfilPoco>();
                }

                // SingleOrDefault throws when two stored connections share name and type, the same
                // uniqueness rule as in the bulk loader.
                var appProfileToAddorUpdate = poco.Connections.SingleOrDefault(app =>
                    app.ConnectionName == configurationConnectionModel.ConnectionName &&
                    app.ConnectionType == configurationConnectionModel.ConnectionType);

                // ADD
                if (configurationConnectionModel.Action == ActionConnection.Add)
                {
                    // Example: an Add for a name and type pair not yet stored creates a record. A
                    // second Add for the same pair updates that record instead.
                    if (appProfileToAddorUpdate == null)
                    {
                        appProfileToAddorUpdate = new ApplicationProfilPoco();
                    }

                    // update / Load Entity
                    ret = this.LoadEntity(appProfileToAddorUpdate, configurationConnectionModel);

                    // The Contains check keeps an existing record that was updated in place from
                    // being appended a second time.
                    if (poco.Connections.Contains(appProfileToAddorUpdate) == false)
                    {
                        poco.Connections.Add(appProfileToAddorUpdate);
                    }
                }
                // REMOVE
                else if (appProfileToAddorUpdate != null && configurationConnectionModel.Action == ActionConnection.Remove)
                {
                    // Same rule as in the bulk load: a manager-owned resource is unlinked, any
                    // other resource has its cached file deleted from the repository folder.
                    if (appProfileToAddorUpdate.Resource is FileManagerPoco)
                    {
                        appProfileToAddorUpdate.Resource = null;
                    }
                    else
                    {
                        if (appProfileToAddorUpdate.Resource != null)
                        {
                            // if connection is removed we should remove resource from agent cache
                            string fileManagerFolder = DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder();
                            // Same naming rule as in the bulk loader: the cached file is the
                            // resource GUID under the repository folder.
                            var fileManagerFullpath = Path.Combine(fileManagerFolder, appProfileToAddorUpdate.Resource.Guid.ToString());
                            if (File.Exists(fileManagerFullpath))
                            {
                                File.Delete(fileManagerFullpath);
                            }
                        }
                    }


                    // The record came from Connections through the lookup above, so this normally
                    // removes it.
                    if (poco.Connections.Contains(appProfileToAddorUpdate))
                    {
                        poco.Connections.Remove(appProfileToAddorUpdate);
                    }
                }
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},configurationConnectionModel is null ? : {1}", poco == null,
                              configurationConnectionModel == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Copies every connection field from the model. The password is stored encrypted and
        /// decrypted again on extraction, so the stored value is never plain text.
        /// </summary>
        protected virtual bool LoadEntity(ApplicationProfilPoco appProfilPoco, ConfigurationConnectionModel appDto)
        {
            bool ret = true;
            if (appProfilPoco != null && appDto != null)
            {
                // The Action itself is stored, so extracting the connection later returns the last
                // action applied.
                appProfilPoco.Action = appDto.Action;
                appProfilPoco.AdvancedConfiguration = appDto.AdvancedConfiguration;
                appProfilPoco.AutoReconnect = appDto.AutoReconnect;
                appProfilPoco.AutoStart = appDto.AutoStart;
                appProfilPoco.ConnectionName = appDto.ConnectionName;
                appProfilPoco.ConnectionType = appDto.ConnectionType;
                appProfilPoco.Domain = appDto.Domain;
                appProfilPoco.Failover = appDto.Failover;
                appProfilPoco.FullScreen = appDto.FullScreen;
                appProfilPoco.HostName = appDto.HostName;
                appProfilPoco.Login = appDto.Login;
                appProfilPoco.Name = appDto.Name;
                appProfilPoco.OldShell = appDto.OldShell;
                appProfilPoco.Password = Miletia.Common.Utils.Utils.EncryptString(appDto.Password);
                appProfilPoco.PathExe = appDto.PathExe;
                appProfilPoco.Port = appDto.Port;
                appProfilPoco.ReplaceShell = appDto.ReplaceShell;
                appProfilPoco.ShortcutDesktop = appDto.ShortcutDesktop;
                appProfilPoco.ShortcutStartMenu = appDto.ShortcutStartMenu;
                appProfilPoco.WorkingDirectory = appDto.WorkingDirectory;
                appProfilPoco.Arguments = appDto.Arguments;

                // load resources
                var fileBasePoco = appProfilPoco.Resource ?? new FileBasePoco();
                // The resolver may swap or null the reference. An empty GUID returns null, and a
                // changed GUID may yield a record shared from the store.
                ret = LoadEntity(ref fileBasePoco, appDto);
                // The result is assigned back whatever it is, so an empty GUID leaves the
                // connection with no resource. The boot screen loader, by contrast, assigns only
                // on success.
                appProfilPoco.Resource = fileBasePoco;
            }
            else
            {
                _logger.Error("appProfilPoco is null ? : {0},configurationConnectionModel is null ? : {1}",
                              appProfilPoco == null,
                              appDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(AgentPoco poco, ref ConfigurationConnectionsModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationConnectionsModel();
                }

                // A null Connections list gives an empty model and true.
                if (poco.Connections != null)
                {
                    foreach (var item in poco.Connections)
                    {
                        var cModel = new ConfigurationConnectionModel();
                        // ret is overwritten for each connection, so the result reflects only the
                        // last one extracted.
                        ret = ExtractModel(item, ref cModel);
                        result.Add(cModel);
                    }
                }
            }

            return ret;
        }

        protected virtual bool ExtractModel(ApplicationProfilPoco appProfilPoco, ref ConfigurationConnectionModel result)
        {
            bool ret = true;

            if (appProfilPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationConnectionModel();
                }

                result.Action = appProfilPoco.Action;
                result.AdvancedConfiguration = appProfilPoco.AdvancedConfiguration;
                result.AutoReconnect = appProfilPoco.AutoReconnect;
                result.AutoStart = appProfilPoco.AutoStart;
                result.ConnectionName = appProfilPoco.ConnectionName;
                result.ConnectionType = appProfilPoco.ConnectionType;
                result.Domain = appProfilPoco.Domain;
                result.Failover = appProfilPoco.Failover;
                result.FullScreen = appProfilPoco.FullScreen;
                result.HostName = appProfilPoco.HostName;
                result.Login = appProfilPoco.Login;
                result.Name = appProfilPoco.Name;
                result.OldShell = appProfilPoco.OldShell;
                // DecryptString reverses the EncryptString applied when the connection was loaded.
                result.Password = Miletia.Common.Utils.Utils.DecryptString(appProfilPoco.Password);
                result.PathExe = appProfilPoco.PathExe;
                result.Port = appProfilPoco.Port;
                result.ReplaceShell = appProfilPoco.ReplaceShell;
                result.ShortcutDesktop = appProfilPoco.ShortcutDesktop;
                result.ShortcutStartMenu = appProfilPoco.ShortcutStartMenu;
                result.WorkingDirectory = appProfilPoco.WorkingDirectory;
                result.Arguments = appProfilPoco.Arguments;

                IModelTransfer resource = result;
                // An empty FileBasePoco stands in for a missing resource so that the model's
                // resource fields are still written, with default values.
                ret = this.ExtractModel(appProfilPoco.Resource ?? new FileBasePoco(), ref resource);

                // The resolver works on the IModelTransfer view. Casting back keeps result typed,
                // and the cast yields null if the instance was swapped for another type.
                result = resource as ConfigurationConnectionModel;
            }

            return ret;
        }

        /// <summary>
        /// Replaces the whole user list. A null entry is logged and skipped, and the rest are still
        /// loaded.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, DeviceUsersModel listUsersDto)
        {
            bool ret = true;
            if (poco != null && listUsersDto != null)
            {
                // The user list is rebuilt from scratch. Existing records are cleared, not
                // matched.
                if (poco.DeviceUsers == null)
                {
                    poco.DeviceUsers = new List<DeviceUserPoco>();
                }
                else
                {
                    poco.DeviceUsers.Clear();
                }
                foreach (DeviceUserModel deviceUserModel in listUsersDto)
                {
                    if (deviceUserModel != null)
                    {
                        var deviceUserPoco = new DeviceUserPoco();
                        // ret is overwritten per user, so the result reflects the last user loaded
                        // and any null entry.
                        ret = this.LoadEntity(deviceUserPoco, deviceUserModel);

                        poco.DeviceUsers.Add(deviceUserPoco);
                    }
                    else
                    {
                        _logger.Error("LoadEntity : a deviceUserModel is null inside listUsersDto");
                        ret = false;
                    }
                }
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},listUsersDto is null ? : {1}", poco == null,
                              listUsersDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DeviceUserPoco deviceUserPoco, DeviceUserModel DeviceUserModelDto)
        {
            bool ret = true;
            if (deviceUserPoco != null && DeviceUserModelDto != null)
            {
                // Copies the name and the administrator flag. These two fields later feed the
                // Autologon user and administrator lists.
                deviceUserPoco.Name = DeviceUserModelDto.Name;
                deviceUserPoco.IsAdministrator = DeviceUserModelDto.IsAdministrator;
            }
            else
            {
                _logger.Error("deviceUserPoco is null ? : {0},DeviceUserModelDto is null ? : {1}",
                              deviceUserPoco == null,
                              DeviceUserModelDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads back the name and the administrator flag.
        /// </summary>
        protected virtual bool ExtractModel(DeviceUserPoco deviceUserPoco, ref DeviceUserModel result)
        {
            bool ret = true;

            if (deviceUserPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DeviceUserModel();
                }

                result.Name = deviceUserPoco.Name;
                result.IsAdministrator = deviceUserPoco.IsAdministrator;
            }

            return ret;
        }

        /// <summary>
        /// Replaces all restrictions with the reported ones. Each entry is loaded into a new
        /// record, in the order reported.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, UsersRestrictionsModel dto)
        {
            bool ret = true;
            if (poco != null && dto != null)
            {
                // Entries are never matched against stored ones. A null list is created and an
                // existing one is cleared.
                if (poco.UserRestrictions == null)
                {
                    poco.UserRestrictions = new List<UserRestrictionPoco>();
                }
                else
                {
                    poco.UserRestrictions.Clear();
                }

                foreach (UserRestrictionModel userRestriction in dto)
                {
                    var userRestrictionPoco = new UserRestrictionPoco();
                    // A null entry makes the single loader log and return false, but an empty
                    // record is still added for it.
                    ret &= this.LoadEntity(userRestrictionPoco, userRestriction);

                    poco.UserRestrictions.Add(userRestrictionPoco);
                }
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},UsersRestrictionsModelDto is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Copies the user name and its restricted flag.
        /// </summary>
        protected virtual bool LoadEntity(UserRestrictionPoco userRestrictionPoco, UserRestrictionModel userRestrictionModel)
        {
            bool ret = true;
            if (userRestrictionPoco != null && userRestrictionModel != null)
            {
                userRestrictionPoco.User = userRestrictionModel.User;
                userRestrictionPoco.IsRestricted = userRestrictionModel.IsRestricted;
            }
            else
            {
                _logger.Error("userRestrictionPoco is null ? : {0},UsersRestrictionsModelDto is null ? : {1}",
                              userRestrictionPoco == null,
                              userRestrictionModel == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads back the restricted flag and the user name.
        /// </summary>
        protected virtual bool ExtractModel(UserRestrictionPoco userRestrictionPoco, ref UserRestrictionModel result)
        {
            bool ret = true;

            if (userRestrictionPoco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new UserRestrictionModel();
                }

                result.IsRestricted = userRestrictionPoco.IsRestricted;
                result.User = userRestrictionPoco.User;
            }

            return ret;
        }

        /// <summary>
        /// Users and administrators are derived from the stored device users. A user flagged as
        /// administrator appears in both lists.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco poco, ref Autologon result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new Autologon();
                }

                List<string> users = new List<string>();
                List<string> admins = new List<string>();

                // DeviceUsers must not be null here. Example: userA flagged as administrator and
                // userB not give Users [userA, userB] and Administrators [userA].
                foreach (DeviceUserPoco user in poco.DeviceUsers)
                {
                    DeviceUserModel deviceUserModel = new DeviceUserModel();
                    ret &= this.ExtractModel(user, ref deviceUserModel);

                    users.Add(deviceUserModel.Name);
                    if (deviceUserModel.IsAdministrator)
                    {
                        admins.Add(deviceUserModel.Name);
                    }
                }

                // The three autologon scalars come straight from the record. The user lists are
                // derived above and never stored.
                result.AutoAdminLogon = poco.AutologonAutoAdminLogon;
                result.DefaultDomain = poco.AutologonDefaultDomain;
                result.DefaultUserName = poco.AutologonDefaultUserName;
                result.Users = users;
                result.Administrators = admins;
            }

            return ret;
        }

        /// <summary>
        /// Stores only the three autologon scalars. The Users and Administrators lists on the model
        /// are ignored, because those come from the device users.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, Autologon autologonDto)
        {
            bool ret = true;
            if (poco != null && autologonDto != null)
            {
                poco.AutologonAutoAdminLogon = autologonDto.AutoAdminLogon;
                poco.AutologonDefaultDomain = autologonDto.DefaultDomain;
                poco.AutologonDefaultUserName = autologonDto.DefaultUserName;
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},listUsersDto is null ? : {1}", poco == null,
                              autologonDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(AgentPoco poco, ref ConfigurationScreenSaverModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationScreenSaverModel();
                }

                List<string> screenSaverModelList = new List<string>();
                // A null ScreenSavers list gives an empty name list and still returns true. A null
                // entry is logged, skipped and makes the result false.
                if (poco.ScreenSavers != null)
                {
                    foreach (ScreenSaverPoco screenSaverModel in poco.ScreenSavers)
                    {
                        if (screenSaverModel != null)
                        {
                            screenSaverModelList.Add(screenSaverModel.Name);
                        }
                        else
                        {
                            _logger.Error("one ScreenSaverPoco screenSaverModel is null ");
                            ret = false;
                        }
                    }
                }

                // ActiveScreensaver is a single value kept beside the list. Nothing here checks
                // that it appears in ScreensaverList.
                result.ActiveScreensaver = poco.ScreenSaverCurrent;
                result.IsEnabled = poco.ScreenSaverIsEnabled;
                result.Timeout = poco.ScreenSaverTimeout;
                result.ScreensaverList = screenSaverModelList;
            }

            return ret;
        }

        /// <summary>
        /// The screensaver names replace the stored list. A null list throws while the scalar
        /// settings are already applied.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, ConfigurationScreenSaverModel configurationScreenSaverModelDto)
        {
            bool ret = true;
            if (poco != null && configurationScreenSaverModelDto != null)
            {
                poco.ScreenSaverCurrent = configurationScreenSaverModelDto.ActiveScreensaver;
                poco.ScreenSaverIsEnabled = configurationScreenSaverModelDto.IsEnabled;
                poco.ScreenSaverTimeout = configurationScreenSaverModelDto.Timeout;
                if (poco.ScreenSavers == null)
                {
                    poco.ScreenSavers = new List<ScreenSaverPoco>();
                }
                else
                {
                    poco.ScreenSavers.Clear();
                }
                foreach (string screenSaverModel in configurationScreenSaverModelDto.ScreensaverList)
                {
                    // Each name becomes a new record. Stored records are never reused.
                    poco.ScreenSavers.Add(new ScreenSaverPoco() {Name = screenSaverModel});
                }
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},configurationScreenSaverModelDto is null ? : {1}",
                              poco == null,
                              configurationScreenSaverModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool LoadEntity(ProcessorPoco poco, ProcessorModel dto)
        {
            bool ret = true;
            // A null argument returns false without logging, unlike the other loaders.
            if (poco == null || dto == null)
            {
                ret = false;
            }
            else
            {
                try
                {
                    // The reported Type is stored as the model, and the extractor reads it back
                    // into Type.
                    poco.Model = dto.Type;
                    int frequency;
                    // Unparsable speed or count becomes 0 through TryParse and does not fail the
                    // load.
                    int.TryParse(dto.CpuSpeed, out frequency);
                    poco.Frequency = frequency;
                    short cores;
                    // A count outside the short range, such as "40000", fails TryParse and also
                    // stores 0.
                    short.TryParse(dto.Number, out cores);
                    poco.Cores = cores;
                    poco.Architecture = dto.Architecture;
                    poco.Manufacturer = dto.Manufacturer;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception);
                    ret = false;
                }
            }

            return ret;
        }

        protected virtual bool ExtractModel(ProcessorPoco poco, ref ProcessorModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ProcessorModel();
                }

                result.Type = poco.Model;
                // Numbers go back as invariant-culture text, the form the load side parses. For
                // example, 4 cores becomes "4".
                result.CpuSpeed = poco.Frequency.ToString(CultureInfo.InvariantCulture);
                result.Number = poco.Cores.ToString(CultureInfo.InvariantCulture);
                result.Architecture = poco.Architecture;
                result.Manufacturer = poco.Manufacturer;
            }

            return ret;
        }

        protected virtual bool LoadEntity(BiosPoco poco, BiosModel biosModelDto)
        {
            bool ret = true;
            if (poco != null && biosModelDto != null)
            {
                // Serial, manufacturer, model and version go into the common hardware fields,
                // alongside the BIOS-only asset tag and type.
                poco.Serial = biosModelDto.SerialNumber;
                poco.Manufacturer = biosModelDto.Manufacturer;
                poco.Model = biosModelDto.Model;
                poco.Version = biosModelDto.VersionBios;
                // The BIOS date travels as DateTime ticks, and ExtractModel returns the same
                // ticks.
                poco.Date = new DateTime(biosModelDto.DateBios);
                poco.AssetTag = biosModelDto.AssetTag;
                poco.Type = biosModelDto.Type;
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},biosModelDto is null ? : {1}", poco == null, biosModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(BiosPoco poco, ref BiosModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new BiosModel();
                }

                result.SerialNumber = poco.Serial;
                result.Manufacturer = poco.Manufacturer;
                result.Model = poco.Model;
                result.VersionBios = poco.Version;
                result.DateBios = poco.Date.Ticks;
                result.AssetTag = poco.AssetTag;
                result.Type = poco.Type;
            }

            return ret;
        }


        protected virtual bool LoadEntity(MotherboardPoco poco, BaseBoardModel baseBoardModelDto)
        {
            bool ret = true;
            if (poco != null && baseBoardModelDto != null)
            {
                // Only serial, manufacturer and model are kept for the motherboard. Any name in
                // the model is not stored.
                poco.Serial = baseBoardModelDto.SerialNumber;
                poco.Manufacturer = baseBoardModelDto.Manufacturer;
                poco.Model = baseBoardModelDto.Model;
            }
            else
            {
                _logger.Error("MotherboardPoco is null ? : {0},baseBoardModelDto is null ? : {1}",
                              poco == null,
                              baseBoardModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(MotherboardPoco poco, ref BaseBoardModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new BaseBoardModel();
                }

                result.SerialNumber = poco.Serial;
                result.Manufacturer = poco.Manufacturer;
                // Name and Model both carry the stored model, because the record keeps only one
                // field for them.
                result.Name = result.Model = poco.Model;
            }

            return ret;
        }

        protected virtual bool LoadEntity(CardMemoryPoco poco, MemoryModel memoryModelDto)
        {
            bool ret = true;

            if (poco != null && memoryModelDto != null)
            {
                // The description is stored as the model and comes back as Description through the
                // extractor.
                poco.Model = memoryModelDto.Description;
                poco.Serial = memoryModelDto.SerialNumber;
                try
                {
                    int size;
                    int.TryParse(memoryModelDto.Size, out size);
                    // Reported sizes are in megabytes and stored in bytes. Example: "2048" gives
                    // 2048*1024*1024 = 2147483648. The long cast before multiplying prevents int
                    // overflow above 2047 MB. Unparsable input stores 0.
                    poco.Size = (long)size*1024*1024;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception.Message);
                    ret = false;
                }
                // The remaining fields are copied even when the size step logged an error.
                poco.BankLabel = memoryModelDto.BankLabel;
                poco.Type = memoryModelDto.MemoryType;
                poco.Speed = memoryModelDto.Speed;
                poco.SlotNumber = memoryModelDto.SlotNumber;
                poco.Info = memoryModelDto.Info;
            }
            else
            {
                _logger.Error("CardMemoryPoco is null ? : {0},memoryModelDto is null ? : {1}",
                              poco == null,
                              memoryModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(CardMemoryPoco poco, ref MemoryModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new MemoryModel();
                }

                result.Description = poco.Model;
                result.SerialNumber = poco.Serial;
                // Extraction returns bytes, not the megabytes that were loaded, so a value passed
                // back in through this pair grows by 1024*1024 each time.
                result.Size = poco.Size.ToString(CultureInfo.InvariantCulture);
                result.BankLabel = poco.BankLabel;
                result.MemoryType = poco.Type;
                result.Speed = poco.Speed;
                result.SlotNumber = poco.SlotNumber;
                result.Info = poco.Info;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DriveDiskPoco poco, DiskDriveModel diskDriveModeldto)
        {
            bool ret = true;
            if (poco != null && diskDriveModeldto != null)
            {
                try
                {
                    int size;
                    // Example: "500000" gives 500000*1024*1024 = 524288000000 bytes. Unparsable
                    // text gives 0.
                    int.TryParse(diskDriveModeldto.Size, out size);
                    // Megabytes are converted to bytes. The long cast keeps sizes over 2 GB from
                    // overflowing int arithmetic.
                    poco.Size = (long)size*1024*1024;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception);
                    ret = false;
                }
                // The other fields are copied after the size, whatever happened in that step.
                poco.Serial = diskDriveModeldto.SerialNumber;
                poco.Manufacturer = diskDriveModeldto.Manufacturer;
                poco.Model = diskDriveModeldto.Model;
                poco.Name = diskDriveModeldto.Name;
                poco.Description = diskDriveModeldto.Description;
                poco.Type = diskDriveModeldto.Type;
                poco.Version = diskDriveModeldto.Version;
            }
            else
            {
                _logger.Error("DriveDiskPoco is null ? : {0},diskDriveModeldto is null ? : {1}",
                              poco == null,
                              diskDriveModeldto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(DriveDiskPoco poco, ref DiskDriveModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new DiskDriveModel();
                }

                result.SerialNumber = poco.Serial;
                result.Manufacturer = poco.Manufacturer;
                result.Model = poco.Model;
                result.Name = poco.Name;
                result.Description = poco.Description;
                result.Type = poco.Type;
                // The size is returned in bytes, not in the megabytes that were loaded, the same
                // as for memory.
                result.Size = poco.Size.ToString(CultureInfo.InvariantCulture);
                result.Version = poco.Version;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DrivePartitionPoco poco, PartitionModel partitionModelDto)
        {
            bool ret = true;
            if (poco != null && partitionModelDto != null)
            {
                // Parse problems are logged but ret stays true, so the caller is not told of a
                // partial load.
                try
                {
                    poco.Letter = partitionModelDto.Letter;
                    poco.Type = partitionModelDto.Type;
                    poco.FileSystem = partitionModelDto.FileSystem;
                    long size;
                    long.TryParse(partitionModelDto.TotalSize, out size);
                    // Partition sizes are parsed as long and stored in bytes. Example: "500" gives
                    // 524288000. Parse failures store 0 and still return true.
                    poco.Size = size*1024*1024;
                    poco.VolumeName = partitionModelDto.VolumeName;
                    long free;
                    long.TryParse(partitionModelDto.FreeSpace, out free);
                    // Free space follows the same megabyte-to-byte rule. Example: "100" gives
                    // 104857600.
                    poco.Free = free*1024*1024;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception);
                }
            }
            else
            {
                _logger.Error("DrivePartitionPoco is null ? : {0},partitionModelDto is null ? : {1}",
                              poco == null,
                              partitionModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(DrivePartitionPoco poco, ref PartitionModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new PartitionModel();
                }

                result.Letter = poco.Letter;
                result.Type = poco.Type;
                result.FileSystem = poco.FileSystem;
                // Total and free sizes go back in bytes.
                result.TotalSize = poco.Size.ToString(CultureInfo.InvariantCulture);
                result.VolumeName = poco.VolumeName;
                result.FreeSpace = poco.Free.ToString(CultureInfo.InvariantCulture);
            }

            return ret;
        }

        protected virtual bool LoadEntity(DriveCdromPoco poco, CDROMDriveModel CDROMDriveModelDto)
        {
            bool ret = true;
            if (poco != null && CDROMDriveModelDto != null)
            {
                poco.Manufacturer = CDROMDriveModelDto.Manufacturer;
                poco.Caption = CDROMDriveModelDto.Caption;
                poco.Description = CDROMDriveModelDto.Description;
                // The reported Name is stored as the model and returned as Name.
                poco.Model = CDROMDriveModelDto.Name;
                poco.RevisionLevel = CDROMDriveModelDto.RevisionLevel;
                poco.MediaType = CDROMDriveModelDto.MediaType;
                try
                {
                    int size;
                    int.TryParse(CDROMDriveModelDto.Size, out size);
                    // The CD-ROM size is stored as reported, with no unit conversion.
                    poco.Size = size;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception);
                }
            }
            else
            {
                _logger.Error("DriveCdromPoco is null ? : {0},CDROMDriveModelDto is null ? : {1}",
                              poco == null,
                              CDROMDriveModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(DriveCdromPoco poco, ref CDROMDriveModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new CDROMDriveModel();
                }

                result.Manufacturer = poco.Manufacturer;
                result.Caption = poco.Caption;
                result.Description = poco.Description;
                result.Name = poco.Model;
                result.RevisionLevel = poco.RevisionLevel;
                result.MediaType = poco.MediaType;
                // The size comes back as the same number it was loaded with, because no conversion
                // took place.
                result.Size = poco.Size.ToString(CultureInfo.InvariantCulture);
            }

            return ret;
        }

        protected virtual bool LoadEntity(CardVideoPoco poco, VideoCardModel videoCardModelDto)
        {
            bool ret = true;
            if (poco != null && videoCardModelDto != null)
            {
                try
                {
                    int memory;
                    // Example: "256" becomes 256*1024*1024 = 268435456 bytes. Unparsable text
                    // stores 0.
                    int.TryParse(videoCardModelDto.Memory, out memory);
                    // The video memory figure in megabytes is stored in bytes.
                    poco.MemoryQuantity = (long)memory*1024*1024;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception);
                }
                // The card name is stored as the model. Name, chipset and resolution are copied
                // after the memory step, whatever its outcome.
                poco.Model = videoCardModelDto.Name;
                poco.Chipset = videoCardModelDto.Chipset;
                poco.Resolution = videoCardModelDto.Resolution;
            }
            else
            {
                _logger.Error("CardVideoPoco is null ? : {0},videoCardModelDto is null ? : {1}",
                              poco == null,
                              videoCardModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(CardVideoPoco poco, ref VideoCardModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new VideoCardModel();
                }

                result.Name = poco.Model;
                result.Chipset = poco.Chipset;
                // Video memory is returned in bytes.
                result.Memory = poco.MemoryQuantity.ToString(CultureInfo.InvariantCulture);
                result.Resolution = poco.Resolution;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DeviceKeyboardPoco poco, KeyboardModel keyboardModelDto)
        {
            bool ret = true;
            if (poco != null && keyboardModelDto != null)
            {
                // Copies the four keyboard description fields one to one.
                poco.NbFunctionKeys = keyboardModelDto.NbFunctionKeys;
                poco.Description = keyboardModelDto.Description;
                poco.Caption = keyboardModelDto.Caption;
                poco.Type = keyboardModelDto.Type;
            }
            else
            {
                _logger.Error("DeviceKeyboardPoco is null ? : {0},keyboardModelDto is null ? : {1}",
                              poco == null,
                              keyboardModelDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reads back the four keyboard fields.
        /// </summary>
        protected virtual bool ExtractModel(DeviceKeyboardPoco poco, ref KeyboardModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new KeyboardModel();
                }

                result.NbFunctionKeys = poco.NbFunctionKeys;
                result.Description = poco.Description;
                result.Caption = poco.Caption;
                result.Type = poco.Type;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DevicePointingPoco poco, PointingDeviceModel pointingDeviceModelDto)
        {
            bool ret = true;
            if (poco != null && pointingDeviceModelDto != null)
            {
                poco.Manufacturer = pointingDeviceModelDto.Manufacturer;
                // The caption is stored as the model and returned as Caption.
                poco.Model = pointingDeviceModelDto.Caption;
                poco.Description = pointingDeviceModelDto.Description;
                poco.Type = pointingDeviceModelDto.Type;
                poco.Interface = pointingDeviceModelDto.Interface;
            }
            else
            {
                _logger.Error("DevicePointingPoco is null ? : {0},pointingDeviceModelDto is null ? : {1}",
                              poco == null,
                              pointingDeviceModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(DevicePointingPoco poco, ref PointingDeviceModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new PointingDeviceModel();
                }

                result.Manufacturer = poco.Manufacturer;
                result.Caption = poco.Model;
                result.Description = poco.Description;
                result.Type = poco.Type;
                result.Interface = poco.Interface;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DeviceMonitorPoco poco, MonitorModel monitorModeldto)
        {
            bool ret = true;
            if (poco != null && monitorModeldto != null)
            {
                poco.Manufacturer = monitorModeldto.Manufacturer;
                // The caption is stored as the model. Libelle and the other descriptive fields are
                // copied as given.
                poco.Model = monitorModeldto.Caption;
                poco.Serial = monitorModeldto.SerialNumber;
                poco.Description = monitorModeldto.Description;
                poco.MonitorType = monitorModeldto.MonitorType;
                poco.BuildDate = monitorModeldto.BuildDate;
                poco.Libelle = monitorModeldto.Libelle;
            }
            else
            {
                _logger.Error("DeviceMonitorPoco is null ? : {0},monitorModeldto is null ? : {1}",
                              poco == null,
                              monitorModeldto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(DeviceMonitorPoco poco, ref MonitorModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new MonitorModel();
                }

                result.Manufacturer = poco.Manufacturer;
                // Model goes back into Caption, mirroring the loader.
                result.Caption = poco.Model;
                result.SerialNumber = poco.Serial;
                result.Description = poco.Description;
                result.MonitorType = poco.MonitorType;
                result.BuildDate = poco.BuildDate;
                result.MonitorType = poco.MonitorType;
                result.Libelle = poco.Libelle;
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds the network list from the inventory. DHCP is copied to the agent from the
        /// interface whose MAC equals the agent's own MAC. If several share it, the last one wins.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, NetworkInterfacesModel networkInterfacesModelDtos)
        {
            bool ret = true;
            if (poco != null && networkInterfacesModelDtos != null)
            {
                // The network list is rebuilt. Existing records are cleared, so the SettingId
                // matching used by the agent report loader does not apply here.
                if (poco.Networks == null)
                {
                    poco.Networks = new List<NetworkPoco>();
                }
                else
                {
                    poco.Networks.Clear();
                }
                foreach (NetworkInterfaceModel networkInterfaceModelDto in networkInterfacesModelDtos)
                {
                    var networkPoco = new NetworkPoco();
                    // A null entry fails the single loader and still adds an empty record. Its
                    // null MAC matches the agent only if the agent's MAC is also null.
                    ret &= this.LoadEntity(networkPoco, networkInterfaceModelDto);
                    // Matches the agent's recorded MAC exactly as stored. Different formatting of
                    // the same address will not match.
                    if (networkPoco.MacAddress == poco.MacAddress)
                    {
                        // Example: interfaces X and Y where only X has the agent's MAC. The agent
                        // takes X's DHCP flag.
                        poco.Dhcp = networkPoco.Dhcp;
                    }
                    // Every interface is added, whether or not it matched the agent's MAC.
                    poco.Networks.Add(networkPoco);
                }
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},networkInterfacesModelDtos is null ? : {1}",
                              poco == null, networkInterfacesModelDtos == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool LoadEntity(NetworkPoco poco, NetworkInterfaceModel networkInterfaceModelDto)
        {
            bool ret = true;

            if (poco != null && networkInterfaceModelDto != null)
            {
                // Copies all fourteen interface fields, including the DHCP flag that the list
                // loader may copy onto the agent.
                poco.AdapterName = networkInterfaceModelDto.AdapterName;
                poco.IpAddress = networkInterfaceModelDto.IpAddress;
                poco.Netmask = networkInterfaceModelDto.Netmask;
                poco.NetworkAddress = networkInterfaceModelDto.NetworkAddress;
                poco.Gateway = networkInterfaceModelDto.Gateway;
                poco.Dns = networkInterfaceModelDto.Dns;
                poco.MacAddress = networkInterfaceModelDto.MacAddress;
                poco.Dhcp = networkInterfaceModelDto.Dhcp;
                poco.IpStatus = networkInterfaceModelDto.IpStatus;
                poco.DnsAuto = networkInterfaceModelDto.DnsAuto;
                poco.DnsSecondary = networkInterfaceModelDto.DnsSecondary;
                poco.Domain = networkInterfaceModelDto.Domain;
                poco.SettingId = networkInterfaceModelDto.SettingId;
                poco.Speed = networkInterfaceModelDto.Speed;
            }
            else
            {
                _logger.Error("NetworkPoco is null ? : {0},networkInterfaceModelDto is null ? : {1}", poco == null,
                              networkInterfaceModelDto == null);
                ret = false;
            }
            
            return ret;
        }

        protected virtual bool ExtractModel(AgentPoco poco, ref NetworkInterfacesModel result)
        {
            bool ret = true;
            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new NetworkInterfacesModel();
                }

                // A null network list gives an empty model and true.
                if (poco.Networks != null)
                {
                    foreach (NetworkPoco networkPoco in poco.Networks)
                    {
                        var networkInterfaceModel = new NetworkInterfaceModel();
                        // &= keeps the result false once any interface fails. A null record still
                        // adds its empty model.
                        ret &= this.ExtractModel(networkPoco, ref networkInterfaceModel);

                        result.Add(networkInterfaceModel);
                    }
                }
            }
            return ret;
        }

        protected virtual bool ExtractModel(NetworkPoco poco, ref NetworkInterfaceModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new NetworkInterfaceModel();
                }

                // Reverse of the interface loader, all fourteen fields.
                result.AdapterName = poco.AdapterName;
                result.IpAddress = poco.IpAddress;
                result.Netmask = poco.Netmask;
                result.NetworkAddress = poco.NetworkAddress;
                result.Gateway = poco.Gateway;
                result.Dns = poco.Dns;
                result.MacAddress = poco.MacAddress;
                result.Dhcp = poco.Dhcp;
                result.IpStatus = poco.IpStatus;
                result.DnsAuto = poco.DnsAuto;
                result.DnsSecondary = poco.DnsSecondary;
                result.Domain = poco.Domain;
                result.SettingId = poco.SettingId;
                result.Speed = poco.Speed;
            }

            return ret;
        }

        protected virtual bool LoadEntity(DevicePrinterPoco poco, PrinterModel printerModelDto)
        {
            bool ret = true;
            if (poco != null && printerModelDto != null)
            {
                // The printer name is stored as the model and returned as Name.
                poco.Model = printerModelDto.Name;
                poco.Driver = printerModelDto.Driver;
                poco.Port = printerModelDto.Port;
                poco.Ready = printerModelDto.Ready;
            }
            else
            {
                _logger.Error("DevicePrinterPoco is null ? : {0},printerModelDto is null ? : {1}",
                              poco == null, printerModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(DevicePrinterPoco poco, ref PrinterModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new PrinterModel();
                }

                result.Ready = poco.Ready;
                result.Name = poco.Model;
                result.Driver = poco.Driver;
                result.Port = poco.Port;
            }

            return ret;
        }

        protected virtual bool LoadEntity(CardControllerPoco poco, ControllerModel controllerModeldto)
        {
            bool ret = true;
            if (poco != null && controllerModeldto != null)
            {
                // The controller name is stored as the model. Caption and hardware version are
                // kept in their own fields.
                poco.Manufacturer = controllerModeldto.Manufacturer;
                poco.Model = controllerModeldto.Name;
                poco.Description = controllerModeldto.Description;
                poco.Type = controllerModeldto.Type;
                poco.Caption = controllerModeldto.Caption;
                poco.HardwareVersion = controllerModeldto.HardwareVersion;
            }
            else
            {
                _logger.Error("CardControllerPoco is null ? : {0},controllerModeldto is null ? : {1}",
                              poco == null,
                              controllerModeldto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(CardControllerPoco poco, ref ControllerModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ControllerModel();
                }

                result.Manufacturer = poco.Manufacturer;
                result.Name = poco.Model;
                result.Description = poco.Description;
                result.Type = poco.Type;
                result.Caption = poco.Caption;
                result.HardwareVersion = poco.HardwareVersion;
            }

            return ret;
        }

        protected virtual bool LoadEntity(CardSoundPoco poco, SoundCardModel soundCardModelDto)
        {
            bool ret = true;
            if (poco != null && soundCardModelDto != null)
            {
                poco.Manufacturer = soundCardModelDto.Manufacturer;
                // The sound card name is stored as the model and returned as Name.
                poco.Model = soundCardModelDto.Name;
                poco.Description = soundCardModelDto.Description;
                poco.State = soundCardModelDto.State;
            }
            else
            {
                _logger.Error("CardSoundPoco is null ? : {0},soundCardModelDto is null ? : {1}",
                              poco == null,
                              soundCardModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(CardSoundPoco poco, ref SoundCardModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new SoundCardModel();
                }

                result.Manufacturer = poco.Manufacturer;
                result.Name = poco.Model;
                result.Description = poco.Description;
                result.State = poco.State;
            }

            return ret;
        }

        protected virtual bool LoadEntity(PortConnectorPoco poco, PortConnectorModel portConnectorModelDto)
        {
            bool ret = true;
            if (poco != null && portConnectorModelDto != null)
            {
                // The connector name is stored as the model and returned as Name.
                poco.Model = portConnectorModelDto.Name;
                poco.Type = portConnectorModelDto.Type;
                poco.Interface = portConnectorModelDto.Interface;
            }
            else
            {
                _logger.Error("PortConnectorPoco is null ? : {0},portConnectorModelDto is null ? : {1}",
                              poco == null,
                              portConnectorModelDto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(PortConnectorPoco poco, ref PortConnectorModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new PortConnectorModel();
                }

                result.Name = poco.Model;
                result.Type = poco.Type;
                result.Interface = poco.Interface;
            }

            return ret;
        }

        /// <summary>
        /// The first inventory received is attached as is. Later ones are merged section by section
        /// into the inventory already stored. LastInventory is set only on success. Any error is
        /// logged and rethrown, so the caller decides whether to roll back.
        /// </summary>
        public override bool LoadInventory(AgentPoco agent, InventoryPoco inventory)
        {
            // A null agent or inventory returns false without logging.
            if (agent == null || inventory == null)
            {
                return false;
            }

            // On the first inventory, the reported object itself becomes the stored one. No merge
            // and no per-section check take place.
            if (agent.Inventory == null)
            {
                // save inventory
                agent.Inventory = inventory;
                this._logger.Info(String.Format("Inventory loaded for agent: {0} [{1}]", agent.AgentIdentifier,
                                                agent.MachineName));
                agent.LastInventory = DateTime.UtcNow;
                return true;
            }

            _logger.Debug(String.Format("Update inventory for agent: {0} [{1}]", agent.AgentIdentifier,
                                        agent.MachineName));

            // The stopwatch only feeds the timing in the final log line.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Installed applications also carry the agent id, because their merge registers
                // the reported list for that agent.
                LoadInventory(agent.Id, agent.Inventory.ApplicationsInstalled, inventory.ApplicationsInstalled, _logger);
                LoadInventory(agent.Inventory.ApplicationsRunning, inventory.ApplicationsRunning, _logger);
                // Single-record sections are overwritten field by field. Both the stored and the
                // reported section must be non-null, or the exception is logged and rethrown
                // below.
                LoadInventory(agent.Inventory.Computer, inventory.Computer);
                LoadInventory(agent.Inventory.Bios, inventory.Bios);
                LoadInventory(agent.Inventory.MotherBoard, inventory.MotherBoard);
                LoadInventory(agent.Inventory.OperatingSystem, inventory.OperatingSystem);
                // Each list section is merged against the stored list of the same section.
                LoadInventory(agent.Inventory.Cdroms, inventory.Cdroms, _logger);
                LoadInventory(agent.Inventory.Connectors, inventory.Connectors, _logger);
                LoadInventory(agent.Inventory.Controllers, inventory.Controllers, _logger);
                LoadInventory(agent.Inventory.Disks, inventory.Disks, _logger);
                LoadInventory(agent.Inventory.Keyboards, inventory.Keyboards, _logger);
                LoadInventory(agent.Inventory.Memories, inventory.Memories, _logger);
                LoadInventory(agent.Inventory.Monitors, inventory.Monitors, _logger);
                LoadInventory(agent.Inventory.Partitions, inventory.Partitions, _logger);
                LoadInventory(agent.Inventory.Pointings, inventory.Pointings, _logger);
                LoadInventory(agent.Inventory.Printers, inventory.Printers, _logger);
                LoadInventory(agent.Inventory.Processors, inventory.Processors, _logger);
                LoadInventory(agent.Inventory.Sounds, inventory.Sounds, _logger);
                LoadInventory(agent.Inventory.Videos, inventory.Videos, _logger);
                // Point-of-service devices first get their blank fields filled from stored entries
                // of the same model, and are then merged like the other lists.
                LoadDevicePointOfService(agent.Inventory.PointOfServices, inventory.PointOfServices, _logger);
                LoadInventory(agent.Inventory.Qfes, inventory.Qfes, _logger);
                LoadInventory(agent.Inventory.Services, inventory.Services, _logger);
                LoadInventory(agent.Inventory.Networks, inventory.Networks, _logger);

                // The product name is filled from the computer model only when still blank, so a
                // name set earlier is never overwritten.
                if (string.IsNullOrWhiteSpace(agent.ProductName))
                {
                    // A null Computer section leaves ProductName null through the null-conditional
                    // access.
                    agent.ProductName = inventory.Computer?.Model;
                }
            }
            catch (Exception e)
            {
                this._logger.Error(String.Format("Error while updating inventory for agent {0} [{1}]",
                                                 agent.AgentIdentifier, agent.MachineName), e);
                // throw with no argument keeps the original stack trace. LastInventory is not
                // updated on this path.
                throw;
            }
            finally
            {
                sw.Stop();
            }

            this._logger.Info(String.Format("Inventory for agent {0} [{1}] updated in {2} ms", agent.AgentIdentifier,
                                            agent.MachineName, sw.ElapsedMilliseconds));
            // UtcNow is used on both paths, so LastInventory is always in UTC.
            agent.LastInventory = DateTime.UtcNow;

            return true;
        }

        /// <summary>
        /// Merges installed applications by equality as defined by the record type. Stored records
        /// that are no longer reported are removed, new ones are appended, and kept ones stay the
        /// same instances. A null current list is replaced by a local list only, so nothing is
        /// stored for it. Example: stored {A,B,C} and reported {B,C,D} remove A, add D and keep 2.
        /// </summary>
        private static void LoadInventory(int agentId, IList<ApplicationInstalledPoco> currentData,
                                          IList<ApplicationInstalledPoco> newData, ILogger logger = null)
        {
            if (currentData == null)
            {
                currentData = new List<ApplicationInstalledPoco>();
            }

            // Both lists are computed before anything changes, so each one compares against the
            // original contents. newData must not be null.
            var added = newData.Where(x => x != null && currentData.Contains(x) == false).ToList();
            var removed = currentData.Where(x => x != null && newData.Contains(x) == false).ToList();
            int nbRemovedItem = removed.Count;
            int nbAddedItem = added.Count;
            if (nbRemovedItem > 0)
            {
                foreach (var item in removed)
                {
                    // Remove drops the first equal element, so an item listed twice in removed is
                    // removed twice.
                    currentData.Remove(item);
                }
            }
            // Taken after removals and before additions, so it counts only the kept items.
            int nbUnchangedItem = currentData.Count;
            if (nbAddedItem > 0)
            {
                foreach (var item in added)
                {
                    // Added items are appended at the end, so kept items stay in their earlier
                    // positions.
                    currentData.Add(item);
                }
            }

            // The full reported list is registered, not only the additions.
            GlobalApplicationDaoHelper.Instance.RegisterNewAgentApplication(agentId, newData);

            // Counts are logged at Info level but only when debug is enabled, and only if
            // something changed.
            if ((nbRemovedItem > 0 || nbAddedItem > 0) && logger != null && logger.IsDebug)
            {
                logger.Info(string.Format("{0} loaded in inventory: {1} items added, {2} items kept, {3} items deleted.",
                                                               "ApplicationInstalledPoco", added.Count, nbUnchangedItem, removed.Count));
            }
        }

        /// <summary>
        /// For point-of-service devices reported again with the same model, blank fields are filled
        /// in from the stored entry, so that a partial report does not erase known details. This
        /// runs before the merge so the filled-in values are what gets compared and stored.
        /// </summary>
        private static void KeepDevicePointOfServiceDataIfNeeded(IList<DevicePointOfServicePoco> currentData,
                                                           IList<DevicePointOfServicePoco> newData)
        {
            // If either list is null, there is nothing to fill in.
            if (currentData == null || newData == null)
            {
                return;
            }

            foreach (var currentItem in currentData)
            {
                // Entries are matched by Model alone. Example: a stored Model "M" with Serial "S1"
                // and a reported Model "M" with a blank Serial give the reported entry Serial
                // "S1". If several stored entries share a model, the first one with a value wins,
                // because later ones find the field already filled.
                foreach (var itemToUpdate in newData.Where(x => x != null && x.Model == currentItem.Model).ToList())
                {
                    if (string.IsNullOrWhiteSpace(itemToUpdate.DeviceCategory))
                    {
                        itemToUpdate.DeviceCategory = currentItem.DeviceCategory;
                    }
                    if (string.IsNullOrWhiteSpace(itemToUpdate.FirmwareRevision))
                    {
                        itemToUpdate.FirmwareRevision = currentItem.FirmwareRevision;
                    }
                    if (string.IsNullOrWhiteSpace(itemToUpdate.Interface))
                    {
                        itemToUpdate.Interface = currentItem.Interface;
                    }
                    if (string.IsNullOrWhiteSpace(itemToUpdate.Manufacturer))
                    {
                        itemToUpdate.Manufacturer = currentItem.Manufacturer;
                    }
                    if (string.IsNullOrWhiteSpace(itemToUpdate.Serial))
                    {
                        itemToUpdate.Serial = currentItem.Serial;
                    }
                    if (string.IsNullOrWhiteSpace(itemToUpdate.InstallationDate))
                    {
                        itemToUpdate.InstallationDate = currentItem.InstallationDate;
                    }
                }
            }
        }

        private static void LoadDevicePointOfService(IList<DevicePointOfServicePoco> currentData,
                                                    IList<DevicePointOfServicePoco> newData, ILogger logger = null)
        {
            // Order matters here. Filling in first means the merge compares and stores the
            // completed entries.
            KeepDevicePointOfServiceDataIfNeeded(currentData, newData);
            LoadInventory(currentData, newData, logger);
        }

        /// <summary>
        /// Overwrites the identity fields with the new values, including nulls. No merge takes
        /// place.
        /// </summary>
        protected void LoadInventory(HardwareEntity hardware, HardwareEntity newHardware)
        {
            // Manufacturer, model and serial are the only fields these hardware records share.
            hardware.Manufacturer = newHardware.Manufacturer;
            hardware.Model = newHardware.Model;
            hardware.Serial = newHardware.Serial;
        }

        protected void LoadInventory(BiosPoco bios, BiosPoco newBios)
        {
            // BIOS-only fields are written first, then the shared hardware fields through the base
            // overload. Both records must be non-null.
            bios.AssetTag = newBios.AssetTag;
            bios.Date = newBios.Date;
            bios.Type = newBios.Type;
            bios.Version = newBios.Version;
            LoadInventory((HardwareEntity)bios, (HardwareEntity)newBios);
        }

        protected virtual void LoadInventory(OperatingSystemPoco operatingSystem, OperatingSystemPoco newOperatingSystem)
        {
            // Only these four fields are refreshed on the stored operating system record.
            operatingSystem.BuildNumber = newOperatingSystem.BuildNumber;
            operatingSystem.OsAndSp = newOperatingSystem.OsAndSp;
            operatingSystem.OsName = newOperatingSystem.OsName;
            operatingSystem.ProductId = newOperatingSystem.ProductId;
        }

        protected virtual void LoadInventory(ComputerPoco computer, ComputerPoco newComputer)
        {
            // A computer record refreshes only the three shared hardware fields.
            this.LoadInventory((HardwareEntity)computer, (HardwareEntity)newComputer);
        }

        protected void LoadInventory(MotherboardPoco motherboard, MotherboardPoco newMotherboard)
        {
            // The motherboard refreshes the same three shared hardware fields.
            this.LoadInventory((HardwareEntity)motherboard, (HardwareEntity)newMotherboard);
        }

        /// <summary>
        /// Copies a scheduled task with its commands. Commands are appended, so loading into a
        /// record that already has commands duplicates them. Exceptions are logged and swallowed.
        /// </summary>
        protected virtual void LoadEntity(TaskPoco poco, Task dto)
        {
            try
            {
                // Date and name map to DateScheduled and Name on the record.
                poco.DateScheduled = dto.Date;
                poco.Name = dto.TaskName;
                // The task id is copied from the model, so the record takes the caller's
                // identifier.
                poco.Id = dto.Id;
                // A null Commands collection throws, and the catch only logs it, leaving name,
                // date and id already set.
                foreach (ICommand<IModelCommand> iCommand in dto.Commands)
                {
                    // Each command record keeps the command object itself, its web GUID and its
                    // runtime type name as text.
                    poco.Commands.Add(new CommandPoco
                    {
                        BinaryCommand = iCommand,
                        Guid = iCommand.WebGuid,
                        CommandType = iCommand.GetType().ToString()
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// result must not be null. Unlike the other extractors, no model is created here.
        /// </summary>
        protected virtual bool ExtractModel(TaskPoco poco, ref Task result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                // Commands are rebuilt from the record through GetBinaryCommands.
                result.Date = poco.DateScheduled;
                result.Id = poco.Id;
                result.TaskName = poco.Name;
                result.Commands = poco.GetBinaryCommands();
            }

            return ret;
        }

        /// <summary>
        /// Each task goes into a new model. Any failure flag is ignored.
        /// </summary>
        protected virtual void ExtractModel(IList<TaskPoco> pocos, ref IList<Task> result)
        {
            if (result == null)
            {
                // pocos must not be null. The capacity only sizes a newly created list.
                result = new List<Task>(pocos.Count);
            }

            foreach (TaskPoco poco in pocos)
            {
                // A new Task is made for each record, and any false result from the single
                // extractor is dropped.
                Task agent = new Task();
                this.ExtractModel(poco, ref agent);

                result.Add(agent);
            }
        }

        protected virtual bool LoadEntity(ComputerPoco poco, ComputerSystemInformationsModel model)
        {
            // Each null argument gets its own log message before false is returned.
            if (poco == null)
            {
                _logger.Error("Unable to load computer info: poco is null");
                return false;
            }
            if (model == null)
            {
                _logger.Error("Unable to load computer info: model is null");
                return false;
            }

            // The manufacturer is taken from the text before the first " - " in the product name.
            // Example: "Acme X1 - Tower" gives "Acme X1". Without that separator, the stored
            // manufacturer is kept.
            if (!string.IsNullOrWhiteSpace(model.ProductName))
            {
                // The greedy capture stops before the last " - ", so "A - B - C" gives the
                // manufacturer "A - B".
                var m = Regex.Match(model.ProductName, @"^\s*(?<Manufacturer>.*)\s+-\s");
                if (m.Success)
                {
                    poco.Manufacturer = m.Groups["Manufacturer"].Value;
                }
            }
            // The model always keeps the full product name, separator included.
            poco.Model = model.ProductName;
            // The serial is overwritten even when it is null.
            poco.Serial = model.SerialNumber;

            return true;
        }

        protected virtual bool ExtractModel(ComputerPoco poco, ref ComputerSystemInformationsModel model)
        {
            if (poco == null)
                return false;
            if (model == null)
                model = new ComputerSystemInformationsModel();

            // The full product name goes back into ProductName, and the parsed manufacturer into
            // ManufacturerOnly.
            model.ProductName = poco.Model;
            model.SerialNumber = poco.Serial;
            model.ManufacturerOnly = poco.Manufacturer;
            return true;
        }

        protected virtual bool LoadEntity(OperatingSystemPoco poco, OperatingSystemInformationsModel dto)
        {
            bool ret = true;
            if (poco != null && dto != null)
            {
                // Copies product id, OS with service pack, OS name and build number.
                poco.ProductId = dto.ProductId;
                poco.OsAndSp = dto.OsAndSp;
                poco.OsName = dto.OsName;
                poco.BuildNumber = dto.BuildNumber;
            }
            else
            {
                _logger.Error("OperatingSystemPoco is null ? : {0},OperatingSystemInformationsModel is null ? : {1}",
                              poco == null, dto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(OperatingSystemPoco poco, ref OperatingSystemInformationsModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new OperatingSystemInformationsModel();
                }

                // Reads back the same four operating system fields.
                result.BuildNumber = poco.BuildNumber;
                result.ProductId = poco.ProductId;
                result.OsAndSp = poco.OsAndSp;
                result.OsName = poco.OsName;
            }

            return ret;
        }

        protected virtual bool LoadEntity(QfePoco poco, QfeModel dto)
        {
            bool ret = true;
            if (poco != null && dto != null)
            {
                // Copies the seven hotfix fields, including the old and new version.
                poco.HotFixId = dto.HotFixId;
                poco.InstalledBy = dto.InstalledBy;
                poco.InstalledOn = dto.InstalledOn;
                poco.Description = dto.Description;
                poco.Name = dto.Name;
                poco.OldVersion = dto.OldVersion;
                poco.NewVersion = dto.NewVersion;
            }
            else
            {
                _logger.Error("QfePoco is null ? : {0},QfeModel is null ? : {1}", poco == null, dto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(QfePoco poco, ref QfeModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new QfeModel();
                }

                // Reads back the seven hotfix fields.
                result.HotFixId = poco.HotFixId;
                result.InstalledBy = poco.InstalledBy;
                result.InstalledOn = poco.InstalledOn;
                result.Description = poco.Description;
                result.Name = poco.Name;
                result.OldVersion = poco.OldVersion;
                result.NewVersion = poco.NewVersion;
            }

            return ret;
        }

        /// <summary>
        /// A null element produces a null model in the list, and the overall result becomes false.
        /// </summary>
        protected virtual bool ExtractModel(IEnumerable<QfePoco> poco, ref IModelList<QfeModel> result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ModelList<QfeModel>();
                }

                foreach (QfePoco qfePoco in poco)
                {
                    // Starting from null makes the single extractor create each model. A null
                    // element leaves it null.
                    QfeModel qfeModel = null;
                    ret &= this.ExtractModel(qfePoco, ref qfeModel);

                    result.Add(qfeModel);
                }
            }

            return ret;
        }

        protected virtual bool LoadEntity(ApplicationInstalledPoco poco, ApplicationsModel dto)
        {
            if (poco == null || dto == null)
            {
                // Null arguments log one formatted message and return false.
                this._logger.Error(string.Format("ApplicationInstalledPoco is null ? : {0},ApplicationsModel is null ? : {1}", poco == null,
                                                 dto == null));

                return false;
            }
            // Descriptive fields are overwritten as reported, nulls included.
            poco.Name = dto.Name;
            poco.Publisher = dto.Publisher;
            poco.Version = dto.Version;
            poco.InstallDate = dto.InstallDate;
            poco.Architecture = dto.Architecture;
            poco.Description = dto.Description;
            // A missing or unparsable size keeps the previously stored value and does not fail the
            // load.
            if (string.IsNullOrWhiteSpace(dto.InstalledSize))
            {
                _logger.Warn("No parsable installed size for application " + dto.Name);
            }
            else
            {
                double size;
                // Example: "12.5" stores 12.5. "abc" logs an error and keeps the stored size.
                if (double.TryParse(dto.InstalledSize, out size) == false)
                {
                    _logger.Error("Unable to parse installed size for application " + dto.Name + ": " + dto.InstalledSize);
                }
                else
                {
                    poco.InstalledSize = size;
                }
            }
            // Section and uninstaller option are copied whatever the size step did.
            poco.Section = dto.Section;
            poco.UninstallerOption = dto.uninstallerOption;

            return true;
        }

        protected virtual bool ExtractModel(ApplicationInstalledPoco poco, ref ApplicationsModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ApplicationsModel();
                }

                result.Name = poco.Name;
                result.Publisher = poco.Publisher;
                result.Version = poco.Version;
                result.InstallDate = poco.InstallDate;
                result.Architecture = poco.Architecture;
                result.Description = poco.Description;                
                // The size is formatted with the current culture, while the load side parses it
                // with double.TryParse, also culture-dependent.
                result.InstalledSize = string.Format("{0}", poco.InstalledSize);
                result.Section = poco.Section;
                result.uninstallerOption = poco.UninstallerOption;
            }

            return ret;
        }

        /// <summary>
        /// Per-item failures are not counted, so the result is false only for a null input list.
        /// </summary>
        protected virtual bool ExtractModel(IEnumerable<ApplicationInstalledPoco> poco, ref IModelList<ApplicationsModel> result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ModelList<ApplicationsModel>();
                }

                foreach (ApplicationInstalledPoco appInstalledPoco in poco)
                {
                    // A null element leaves appModel null, which is added to the list without
                    // changing the result.
                    ApplicationsModel appModel = null;
                    this.ExtractModel(appInstalledPoco, ref appModel);

                    result.Add(appModel);
                }
            }

            return ret;
        }

        protected virtual bool LoadEntity(ServicePoco poco, ServiceModel dto)
        {
            bool ret = true;
            if (poco != null && dto != null)
            {
                poco.Description = dto.Description;
                poco.Name = dto.Name;
                poco.Path = dto.Path;
                // The started flag is stored as text from bool.ToString, that is "True" or
                // "False".
                poco.Started = dto.Started.ToString();
                poco.StartMode = dto.StartMode;
                poco.TechnicalName = dto.TechnicalName;
            }
            else
            {
                _logger.Error("ServicePoco is null ? : {0},ServiceModel is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool ExtractModel(ServicePoco poco, ref ServiceModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ServiceModel();
                }

                result.Description = poco.Description;
                result.Name = poco.Name;
                result.Path = poco.Path;
                // bool.TryParse reads "True" back regardless of case. Any text it cannot parse
                // counts as not started.
                result.Started = bool.TryParse(poco.Started, out var started) && started;
                result.StartMode = poco.StartMode;
                result.TechnicalName = poco.TechnicalName;
            }

            return ret;
        }
        
        protected virtual bool LoadEntity(WriteFilterPoco poco, WriteFilterModel dto)
        {
            bool ret = true;
            if (poco != null && dto != null)
            {
                // Copies the three fields common to every write filter kind.
                poco.Installed = dto.Installed;
                poco.NextState = dto.NextState;
                poco.Type = dto.Type;
            }
            else
            {
                _logger.Error("WriteFilterPoco is null ? : {0},WriteFilterModel is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Creates a model subtype that matches the record's filter kind. Any other record type
        /// leaves result as passed, and the common fields are copied only onto a non-null result.
        /// </summary>
        protected virtual bool ExtractModel(WriteFilterPoco poco, ref WriteFilterModel result)
        {
            bool ret = true;

            if (poco == null)
            {
                ret = false;
            }
            else
            {
                if (poco is WriteFilterEwfPoco)
                {
                    result = new WriteFilterEWFModel()
                    {
                        EwfType = (poco as WriteFilterEwfPoco).EwfType
                    };
                }
                else if (poco is WriteFilterFbwfPoco)
                {
                    result = new WriteFilterFBWFModel()
                    {
                        CacheFileList = (poco as WriteFilterFbwfPoco).CacheFileList,
                        CacheSize = (poco as WriteFilterFbwfPoco).CacheSize,
                        CacheSizeTotal = (poco as WriteFilterFbwfPoco).CacheSizeTotal,
                        ExclusionList = (poco as WriteFilterFbwfPoco).ExclusionList,
                        LowMemoryCritical = (poco as WriteFilterFbwfPoco).LowMemoryCritical,
                        LowMemoryWarning = (poco as WriteFilterFbwfPoco).LowMemoryWarning,
                        SetCacheSize = (poco as WriteFilterFbwfPoco).SetCacheSize,
                        TimeBeforeReboot = (poco as WriteFilterFbwfPoco).TimeBeforeReboot,
                        VolumeName = (poco as WriteFilterFbwfPoco).VolumeName
                    };
                }
                else if (poco is WriteFilterUwfPoco)
                {
                    // FilterType 0 maps to RAM and any other value to PAGEFILE. The UWF loader
                    // writes 1 for PAGEFILE and 0 otherwise, so a round trip keeps the overlay
                    // type.
                    result = new WriteFilterUWFModel()
                    {
                        OverlayType = ((poco as WriteFilterUwfPoco).FilterType == 0) ? UwfOverlayType.RAM : UwfOverlayType.PAGEFILE,
                        CacheFileList = (poco as WriteFilterUwfPoco).CacheFileList,
                        CacheSize = (poco as WriteFilterUwfPoco).CacheSize,
                        CacheSizeTotal = (poco as WriteFilterUwfPoco).CacheSizeTotal,
                        ExclusionList = (poco as WriteFilterUwfPoco).ExclusionList,
                        ExclusionListReg = (poco as WriteFilterUwfPoco).ExclusionListReg,
                        LowMemoryCritical = (poco as WriteFilterUwfPoco).LowMemoryCritical,
                        LowMemoryWarning = (poco as WriteFilterUwfPoco).LowMemoryWarning,
                        SetCacheSize = (poco as WriteFilterUwfPoco).SetCacheSize,
                        TimeBeforeReboot = (poco as WriteFilterUwfPoco).TimeBeforeReboot,
                        VolumeName = (poco as WriteFilterUwfPoco).VolumeName,
                        HormEnabled = (poco as WriteFilterUwfPoco).HormEnabled
                    };
                }

                // The common fields are copied only when some model exists. A plain
                // WriteFilterPoco with a null result gets no model.
                if (result != null)
                {
                    result.Installed = poco.Installed;
                    result.NextState = poco.NextState;
                    result.Type = poco.Type;
                }
            }

            return ret;
        }

        protected virtual bool LoadEntity(WriteFilterEwfPoco poco, WriteFilterEWFModel dto)
        {
            bool ret = true;

            if (poco != null && dto != null)
            {
                // The common fields are written first through the base overload, then the EWF
                // type.
                ret = this.LoadEntity((WriteFilterPoco)poco, (WriteFilterModel)dto);

                poco.EwfType = dto.EwfType;
                poco.NextState = dto.NextState;
            }
            else
            {
                _logger.Error("WriteFilterEwfPoco is null ? : {0},WriteFilterEWFModel is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool LoadEntity(WriteFilterFbwfPoco poco, WriteFilterFBWFModel dto)
        {
            bool ret = true;

            if (poco != null && dto != null)
            {
                // Common fields go through the base overload first, then the nine FBWF cache and
                // exclusion settings.
                ret = this.LoadEntity((WriteFilterPoco)poco, (WriteFilterModel)dto);

                poco.CacheFileList = dto.CacheFileList;
                poco.CacheSize = dto.CacheSize;
                poco.CacheSizeTotal = dto.CacheSizeTotal;
                poco.ExclusionList = dto.ExclusionList;
                poco.LowMemoryCritical = dto.LowMemoryCritical;
                poco.LowMemoryWarning = dto.LowMemoryWarning;
                poco.SetCacheSize = dto.SetCacheSize;
                poco.TimeBeforeReboot = dto.TimeBeforeReboot;
                poco.VolumeName = dto.VolumeName;
            }
            else
            {
                _logger.Error("WriteFilterFbwfPoco is null ? : {0},WriteFilterFBWFModel is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }

            return ret;
        }

        protected virtual bool LoadEntity(WriteFilterUwfPoco poco, WriteFilterUWFModel dto)
        {
            bool ret = true;

            if (poco != null && dto != null)
            {
                // Common fields go first, then the UWF settings, including the registry exclusions
                // and HORM.
                ret = LoadEntity((WriteFilterPoco)poco, (WriteFilterModel)dto);

                poco.CacheFileList = dto.CacheFileList;
                poco.CacheSize = dto.CacheSize;
                poco.CacheSizeTotal = dto.CacheSizeTotal;
                poco.ExclusionList = dto.ExclusionList;
                // Example: PAGEFILE stores 1 and RAM stores 0.
                poco.FilterType = (dto.OverlayType == UwfOverlayType.PAGEFILE) ? 1 : 0;
                poco.ExclusionListReg = dto.ExclusionListReg;
                poco.LowMemoryCritical = dto.LowMemoryCritical;
                poco.LowMemoryWarning = dto.LowMemoryWarning;
                poco.SetCacheSize = dto.SetCacheSize;
                poco.TimeBeforeReboot = dto.TimeBeforeReboot;
                poco.VolumeName = dto.VolumeName;
                poco.HormEnabled = dto.HormEnabled;
            }
            else
            {
                _logger.Error("WriteFilterUwfPoco is null ? : {0},WriteFilterUFModel is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Replaces all write filters with the reported list and builds a typed record per model
        /// kind.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, IModelList<WriteFilterModel> dto)
        {
            bool ret = true;
            if (poco != null && dto != null)
            {
                if (poco.WriteFilters == null)
                {
                    poco.WriteFilters = new List<WriteFilterPoco>();
                }
                else
                {
                    poco.WriteFilters.Clear();
                }

                foreach (WriteFilterModel writeFilterDto in dto)
                {
                    // A model of none of the three kinds leaves writeFilterPoco null, and that
                    // null is still added to the list.
                    WriteFilterPoco writeFilterPoco = null;
                    if (writeFilterDto is WriteFilterEWFModel)
                    {
                        writeFilterPoco = new WriteFilterEwfPoco();
                        ret &= LoadEntity(writeFilterPoco as WriteFilterEwfPoco, writeFilterDto as WriteFilterEWFModel);
                    }
                    else if (writeFilterDto is WriteFilterFBWFModel)
                    {
                        writeFilterPoco = new WriteFilterFbwfPoco();
                        ret &= LoadEntity(writeFilterPoco as WriteFilterFbwfPoco, writeFilterDto as WriteFilterFBWFModel);
                    }
                    else if (writeFilterDto is WriteFilterUWFModel)
                    {
                        writeFilterPoco = new WriteFilterUwfPoco();
                        ret &= LoadEntity(writeFilterPoco as WriteFilterUwfPoco, writeFilterDto as WriteFilterUWFModel);
                    }
                    poco.WriteFilters.Add(writeFilterPoco);
                }
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},IModelList<WriteFilterModel> is null ? : {1}", poco == null,
                              dto == null);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Updates only the filter with the same Type, creating it first if none exists. Other
        /// filters are kept. An unknown model kind with an unknown Type adds nothing.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, WriteFilterModel writeFilterDto)
        {
            bool ret = true;
            if (poco != null && writeFilterDto != null)
            {
                if (poco.WriteFilters == null)
                {
                    poco.WriteFilters = new List<WriteFilterPoco>();
                }

                // Type is the key: at most one filter per Type is created here.
                if (poco.WriteFilters.All(w => w.Type != writeFilterDto.Type))
                {
                    WriteFilterPoco writeFilterPoco = null;
                    if (writeFilterDto is WriteFilterEWFModel)
                    {
                        writeFilterPoco = new WriteFilterEwfPoco();
                    }
                    else if (writeFilterDto is WriteFilterFBWFModel)
                    {
                        writeFilterPoco = new WriteFilterFbwfPoco();
                    }
                    else if (writeFilterDto is WriteFilterUWFModel)
                    {
                        writeFilterPoco = new WriteFilterUwfPoco();
                    }
                    if (writeFilterPoco != null)
                    {
                        // Only Type is set on creation. The loop below fills in the rest.
                        writeFilterPoco.Type = writeFilterDto.Type;
                        poco.WriteFilters.Add(writeFilterPoco);
                    }
                }

                // Installed and NextState are set directly and then again by the typed loader. If
                // the stored record under this Type is of another kind than the model, the as cast
                // gives null, and that loader logs and returns false.
                foreach (WriteFilterPoco currentWriteFilter in poco.WriteFilters)
                {
                    if (currentWriteFilter.Type == writeFilterDto.Type)
                    {
                        currentWriteFilter.Installed = writeFilterDto.Installed;
                        currentWriteFilter.NextState = writeFilterDto.NextState;
                        if (writeFilterDto is WriteFilterEWFModel)
                        {
                            ret &= LoadEntity(currentWriteFilter as WriteFilterEwfPoco,
                                              writeFilterDto as WriteFilterEWFModel);
                        }
                        else if (writeFilterDto is WriteFilterFBWFModel)
                        {
                            ret &= LoadEntity(currentWriteFilter as WriteFilterFbwfPoco,
                                              writeFilterDto as WriteFilterFBWFModel);
                        }
                        else if(writeFilterDto is WriteFilterUWFModel)
                        {
                            ret &= LoadEntity(currentWriteFilter as WriteFilterUwfPoco,
                                              writeFilterDto as WriteFilterUWFModel);                            
                        }
                    }
                }
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},writeFilterDto is null ? : {1}", poco == null,
                              writeFilterDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Runs the configuration and/or inventory parse as requested. The refresh event fires
        /// whenever either was requested, even if parsing failed. The result is true only when
        /// every requested part parsed. Requesting neither returns true and changes nothing.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco poco, GenerateInventoryModel dto)
        {
            bool ret = false;

            if (poco != null && dto != null)
            {
                bool parserConfigOk = false;
                bool parserInventoryOk = false;

                if (dto.DoConfiguration)
                {
                    // Each Parse result is kept separately, so a failed part affects only its own
                    // term in the final result.
                    parserConfigOk = Parser.Parse(poco, dto.ExportConfigurationModel);
                }

                if (dto.DoInventory)
                {
                    // The inventory parse runs after the configuration parse when both are
                    // requested.
                    parserInventoryOk = Parser.Parse(poco, dto.ExportInventoryModel);
                }

                if ((dto.DoConfiguration || dto.DoInventory))
                {
                    // Generate event for Datagrid refresh
                    AgentInventoryEvent.AgentInventory(this, poco);
                }

                // Example: configuration requested and parsed, inventory not requested gives true.
                // Inventory requested but failed gives false.
                ret = ((dto.DoConfiguration && parserConfigOk) || (!dto.DoConfiguration))
                           && ((dto.DoInventory && parserInventoryOk) || (!dto.DoInventory));
            }
            else
            {
                _logger.Error("AgentPoco is null ? : {0},GenerateInventoryModel is null ? : {1}", poco == null,
                              dto == null);
            }

            return ret;
        }

        /// <summary>
        /// Resolves the stored file record for a resource reported in a transfer model. The
        /// reference may be replaced, so callers must store back whatever comes out. An empty
        /// resource GUID clears the reference to null. A GUID equal to the one already held leaves
        /// the record untouched.
        /// </summary>
        protected virtual bool LoadEntity(ref FileBasePoco fileBasePoco, IModelTransfer resourceDto)
        {
            bool ret = true;
            if (fileBasePoco != null && resourceDto != null)
            {
                // Example: a model with an empty GUID comes back with the reference null and ret
                // true, so callers then store null.
                if (resourceDto.ResourceGuid == Guid.Empty)
                {
                    fileBasePoco = null;
                }
                else
                {
                    if (fileBasePoco == null)
                    {
                        fileBasePoco = new FileBasePoco();
                    }

                    // Nothing on disk or in the store is touched unless the reported GUID differs
                    // from the one already held.
                    if (fileBasePoco.Guid != resourceDto.ResourceGuid)
                    {
                        FileInfo fileExists = null;

                        try
                        {
                            // FileInfo only describes the path. An invalid name can throw, which
                            // is logged and leaves fileExists null.
                            fileExists =
                                new FileInfo(
                                    Path.Combine(
                                        DaoFileBase<FileBasePoco, int>.GetRepositoryFileFolder(),
                                        resourceDto.ResourceGuid.ToString()));
                        }
                        catch (Exception e)
                        {
                            this._logger.Error(e.Message);
                        }

                        // A record is built only when a file named after the new GUID already
                        // exists in the repository folder. Otherwise the record keeps its earlier
                        // content.
                        if (fileExists != null && fileExists.Exists)
                        {
                            bool fileToDeleteOnDisk = false;

                            // Agent files, manager files and records still in use elsewhere are
                            // never changed in place. A fresh record is started so the new GUID
                            // cannot overwrite data that others still point to.
                            if (fileBasePoco is FileAgentPoco || fileBasePoco is FileManagerPoco || DaoFileBase<FileBasePoco, int>.IsUsed(fileBasePoco))
                            {
                                // prevent the subsequent wrong extraction of an old file with the same guid of a new current one that hasn't been available
                                fileBasePoco = new FileBasePoco();
                            }
                            else
                            {
                                // Only a record that nothing else uses has its old physical file
                                // removed before being reused for the new GUID.
                                fileToDeleteOnDisk = true;
                            }

                            // delete the physical file only if it's not in use
                            if (fileToDeleteOnDisk)
                            {
                                try
                                {
                                    // The path comes from the old record, because the reference
                                    // still points to it at this point. Only the previous file is
                                    // deleted, never the newly reported one.
                                    string physicalFilePathToDelete = DaoFileBase<FileBasePoco, int>.GetPhysicalFilePath(fileBasePoco);

                                    if (File.Exists(physicalFilePathToDelete))
                                    {
                                        File.Delete(physicalFilePathToDelete);
                                    }
                                }
                                catch (IOException ex)
                                {
                                    _logger.Error(ex.Message);
                                }
                            }

                            // If the store already has a record with this GUID, that record is
                            // shared instead of creating a duplicate.
                            FileBasePoco fileBasePocoExist = Factory.CreateDaoFileBase(this.Transaction).Get(resourceDto.ResourceGuid);
                            // A record found in the store is used as is. Its checksum, name and
                            // size are not refreshed from the model.
                            if (fileBasePocoExist != null)
                            {
                                // The stored record replaces the reference, so several owners can
                                // share one file record.
                                fileBasePoco = fileBasePocoExist;
                            }
                            else
                            {
                                // load thumb print in client
                                if (string.IsNullOrEmpty(resourceDto.Hash))
                                {
                                    // Hash and size are also written back onto the model, so the
                                    // caller sees the computed values.
                                    resourceDto.Hash = Miletia.Common.Utils.Utils.GetThumbprint(fileExists, HashAlgorithmType.Md5);
                                }

                                // load size in client
                                if (resourceDto.Size <= 0)
                                {
                                    resourceDto.Size = fileExists.Length;
                                }

                                // is downloaded
                                fileBasePoco.Available = true;
                                // The record takes the model's name and GUID and the possibly
                                // computed hash and size. DateCreated uses local time.
                                fileBasePoco.Checksum = resourceDto.Hash;
                                fileBasePoco.DateCreated = DateTime.Now;
                                fileBasePoco.Filename = resourceDto.Name;
                                fileBasePoco.Guid = resourceDto.ResourceGuid;
                                fileBasePoco.Size = resourceDto.Size;
                            }
                        }
                    }
                }
            }
            else
            {
                _logger.Error("fileBasePoco is null ? : {0},resourceDto is null ? : {1}", fileBasePoco == null,
                              resourceDto == null);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Copies the stored file metadata onto any transfer model that carries a resource. A null
        /// record returns false and leaves the model unchanged. A null model is skipped but still
        /// returns true.
        /// </summary>
        protected virtual bool ExtractModel(FileBasePoco fileBasePoco, ref IModelTransfer resourceDto)
        {
            bool ret = true;
            if (fileBasePoco == null)
            {
                ret = false;
            }
            else 
            {
                if (resourceDto != null)
                {
                    // Copies checksum, name, GUID, store id and size. The model's other fields
                    // stay as they were.
                    resourceDto.Hash = fileBasePoco.Checksum;
                    resourceDto.Name = fileBasePoco.Filename;
                    resourceDto.ResourceGuid = fileBasePoco.Guid;
                    resourceDto.RessourceId = fileBasePoco.Id;
                    resourceDto.Size = fileBasePoco.Size;
                    // The download path needs the agent and the task: whoever sends the model sets it
                    // (FileTransferUtils.CheckModelDownload(model, agentId, taskId) in Miletia.FileTransfer).
                }                
            }

            return ret;
        }
    }    
}
