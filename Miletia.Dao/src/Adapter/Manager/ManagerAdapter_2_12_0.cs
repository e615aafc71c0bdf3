/*
 * Maps between agent-side models and persisted entities for managers at version 2.12.0 and later,
 * layering extra fields onto the 2.10.0 adapter it inherits from. Each LoadEntity copies a model
 * into an entity and each ExtractModel copies an entity back into a model. The overrides call the
 * base version first and then add the fields this class handles: OS architecture, write-filter
 * exclusion lists, connection profile stores and agent identity. Outcomes are reported as booleans
 * rather than exceptions, and most null inputs give false, some with an error logged. Network
 * cards are stored as a JSON string through the JsonSerializer property.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Manager.Common.Domain;
using Miletia.Common.Models.Inventory;
using System.Web.Script.Serialization;
using Miletia.Common.Models.WriteFilter;
using Miletia.Common;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Agent;
using System.IO;

namespace Miletia.Dao.Adapter.Manager
{
    /// <summary>
    /// Inherits the 2.10.0 mappings and overrides the ones below; each override delegates to the
    /// base before adding its own fields.
    /// </summary>
    public class ManagerAdapter_2_12_0 : ManagerAdapter_2_10_0
    {
        #region Private Variables

        /// <summary>
        /// Converts NetworkCard arrays to and from the string kept in AgentPoco.NetworkCards; both
        /// constructors assign it, so it is set once construction completes.
        /// </summary>
        protected JavaScriptSerializer JsonSerializer { get; private set; }

        #endregion


        #region Constructors

        /// <summary>
        /// Chains to the transaction constructor with null, so every setting made there applies
        /// here as well.
        /// </summary>
        public ManagerAdapter_2_12_0()
            : this(null)
        {
            JsonSerializer=new JavaScriptSerializer();
        }

        public ManagerAdapter_2_12_0(DaoTransaction transaction)
            : base(transaction)
        {
            // Assigned after the base constructor has run, so these values replace whatever the
            // 2.10.0 constructor set.
            MinVersion = new Version(2, 12, 0);
            this.Parser = new WrapParserV1(this);
            JsonSerializer = new JavaScriptSerializer();
        }

        #endregion

        #region Load ActiveDirectoryGroupPathPoco

        /// <summary>
        /// Replaces the agent's Active Directory path entity with a fresh one built from
        /// model.FullPath. Returns false and changes nothing when either argument is null.
        /// </summary>
        protected bool LoadEntity(AgentPoco poco, ActiveDirectoryInformationModel model)
        {
            bool isSuccess = false;

            if (poco != null && model != null)
            {
                bool has_already_path = poco.Inventory != null && poco.Inventory.PathAD != null;
                // AgentGroupUpToDate is true only when a path was already stored and equals the
                // incoming one. With stored "A" and incoming "A" it is true; with incoming "B", or
                // with no stored path, it is false.
                bool is_up_to_date = (has_already_path && poco.Inventory.PathAD.Path == model.FullPath);

                // The old path object is passed to Transaction.Evict before a new instance
                // carrying the agent's Id takes its place, so the transaction stops holding the
                // object being dropped.
                if (has_already_path)
                    this.Transaction.Evict(poco.Inventory.PathAD);

                poco.Inventory.PathAD = new ActiveDirectoryGroupPathPoco();
                poco.Inventory.PathAD.Id = poco.Id;
                poco.Inventory.PathAD.AgentGroupUpToDate = is_up_to_date;
                poco.Inventory.PathAD.Path = model.FullPath;

                isSuccess = true;
            }

            return isSuccess;
        }
        

        /// <summary>
        /// Performs the same replacement as the LoadEntity overload above, step for step, with the
        /// same return values.
        /// </summary>
        protected bool Load(AgentPoco poco, ActiveDirectoryInformationModel model)
        {
            bool isSuccess = false;

            if (poco != null && model != null)
            {
                bool has_already_path = (poco.Inventory != null && poco.Inventory.PathAD != null);
                bool is_up_to_date = (has_already_path && poco.Inventory.PathAD.Path == model.FullPath);

                if (has_already_path)
                    this.Transaction.Evict(poco.Inventory.PathAD);

                poco.Inventory.PathAD = new ActiveDirectoryGroupPathPoco();
                poco.Inventory.PathAD.Id = poco.Id;
                poco.Inventory.PathAD.AgentGroupUpToDate = is_up_to_date;
                poco.Inventory.PathAD.Path = model.FullPath;

                isSuccess = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// Copies only the stored path into the model and creates the model when the caller passes
        /// null. A null entity returns false and leaves result untouched.
        /// </summary>
        protected virtual bool ExtractModel(ActiveDirectoryGroupPathPoco poco, ref ActiveDirectoryInformationModel result)
        {
            bool success = true;

            if (poco == null)
                success = false;
            else
            {
                if (result == null)
                    result = new ActiveDirectoryInformationModel();

                result.FullPath = poco.Path;
            }

            return success;
        }

        #endregion


        #region Load OperatingSystemPoco
        /// <summary>
        /// The base copies the common OS fields first, then the architecture is set from the flag:
        /// true gives _64_Bit and false gives _32_Bit. Null arguments are logged and return false
        /// without calling the base.
        /// </summary>
        protected override bool LoadEntity(OperatingSystemPoco poco, OperatingSystemInformationsModel dto)
        {
            bool success = true;
            //change Dto to poco
            if (poco != null && dto != null)
            {

                //load common information
                success = base.LoadEntity(poco, dto);

                //load architecture information
                poco.Architecture = (dto.Is64Bits ? OsArchitecture._64_Bit : OsArchitecture._32_Bit);
            }
            else
            {
                this._logger.Error("OperatingSystemPoco is null ? : {0},OperatingSystemInformationsModel is null ? : {1}", poco == null, dto == null);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// The model is created before the base call, so the base always receives one. Is64Bits is
        /// true only for _64_Bit, so any other architecture value extracts as false.
        /// </summary>
        protected override bool ExtractModel(OperatingSystemPoco poco, ref OperatingSystemInformationsModel result)
        {
            bool success = true;
            //change poco to dto
            if (poco == null)
                success = false;
            else
            {
                if (result == null)
                    result = new OperatingSystemInformationsModel();

                success = base.ExtractModel(poco, ref result);


                result.Is64Bits = (poco.Architecture == OsArchitecture._64_Bit);
            }

            return success;
        }

        /// <summary>
        /// Overwrites the existing OS entity's fields with those of a newly collected one, so the
        /// existing instance keeps its identity and only its values change. The base implementation
        /// is not called here, so only the listed fields are copied.
        /// </summary>
        protected override void LoadInventory(OperatingSystemPoco operatingSystem, OperatingSystemPoco newOperatingSystem)
        {
            //direct copy from newOperatingSystem to operatingSystem
            
            operatingSystem.BuildNumber = newOperatingSystem.BuildNumber;
            operatingSystem.OsAndSp = newOperatingSystem.OsAndSp;
            operatingSystem.OsName = newOperatingSystem.OsName;
            operatingSystem.ProductId = newOperatingSystem.ProductId;

            // Architecture is copied along with the naming fields, so a change between 32 and 64
            // bits is picked up.
            operatingSystem.Architecture = newOperatingSystem.Architecture;

        }

        #endregion


        #region Load writeFilter
        /// <summary>
        /// extract a WriteFilterPoco to a WriteFilterModel; Copy all properties from "WriteFilterPoco" and "WriteFilterFBWFPoco" (if exist) to "WriteFilterModel" and "WriteFilterFBWFModel" (if exist)
        /// </summary>
        /// <param name="poco">
        /// Contains the data to extract
        /// </param>
        /// <param name="model">
        /// The target contener of datas
        /// </param>
        /// <returns>
        ///  boolean value
        /// </returns>
        protected override bool ExtractModel(WriteFilterPoco poco, ref WriteFilterModel model)
        {
            // The base handles the common write-filter fields. Exclusions are added only when
            // entity and model are a matching FBWF or UWF pair; any other pair keeps just the base
            // fields.
            bool success = base.ExtractModel(poco, ref model);

            //fwf and uwf
            if (poco is WriteFilterFbwfPoco && model is WriteFilterFBWFModel)
            {
                WriteFilterFbwfPoco fbwfpoco = (WriteFilterFbwfPoco)poco;
                WriteFilterFBWFModel fbwf = (WriteFilterFBWFModel)model;

                // A non-null single ExclusionList takes precedence and fills both sessions with
                // the same value. Only when it is null are the separate current-session and
                // next-session lists copied.
                if (fbwfpoco.ExclusionList != null)
                {
                    fbwf.FileExclusions = new WriteFilterExclusions() { CurrentSession = fbwfpoco.ExclusionList, NextSession = fbwfpoco.ExclusionList };
                }
                else
                {
                    fbwf.FileExclusions = new WriteFilterExclusions() { CurrentSession = fbwfpoco.CurrentSessionFileExclusions, NextSession = fbwfpoco.NextSessionFileExclusions };
                }
            }
            else if (poco is WriteFilterUwfPoco && model is WriteFilterUWFModel)
            {
                WriteFilterUwfPoco uwfpoco = (WriteFilterUwfPoco)poco;
                WriteFilterUWFModel uwf = (WriteFilterUWFModel)model;

                if (uwfpoco.ExclusionList != null)
                {
                    uwf.FileExclusions = new WriteFilterExclusions() { CurrentSession = uwfpoco.ExclusionList, NextSession = uwfpoco.ExclusionList };
                }
                else
                {
                    uwf.FileExclusions = new WriteFilterExclusions() { CurrentSession = uwfpoco.CurrentSessionFileExclusions, NextSession = uwfpoco.NextSessionFileExclusions };
                }

                // Registry exclusions follow the same rule as file exclusions, with
                // ExclusionListReg acting as the single list.
                if (uwfpoco.ExclusionListReg != null)
                {
                    uwf.RegistryExclusions = new WriteFilterExclusions() { CurrentSession = uwfpoco.ExclusionListReg, NextSession = uwfpoco.ExclusionListReg };
                }
                else
                {
                    uwf.RegistryExclusions = new WriteFilterExclusions() { CurrentSession = uwfpoco.CurrentSessionRegistryExclusions, NextSession = uwfpoco.NextSessionRegistryExclusions };
                }
            }

            return success;
        }

        /// <summary>
        /// Copy all properties from "WriteFilterModel" and "WriteFilterFBWFModel" (if exist) to "WriteFilterPoco" and "WriteFilterFBWFPoco" (if exist)
        /// </summary>
        /// <param name="poco">
        /// the result : fbwfPoco with data copied from model
        /// </param>
        /// <param name="model">
        /// Contains the data to copy
        /// </param>
        /// <returns>
        /// returns bool value. 
        /// </returns>
        protected override bool LoadEntity(WriteFilterFbwfPoco poco, WriteFilterFBWFModel model)
        {
            // File exclusions are copied only when the base load succeeded and both arguments
            // exist. A set model.ExclusionList wins and fills both sessions; otherwise
            // FileExclusions supplies current and next separately. If both are null, the entity's
            // lists are left as they were.
            bool success = base.LoadEntity(poco, model);

            if (success && poco != null && model != null)
            {
                #region ExclusionList
                if(model.ExclusionList != null)
                {
                    // The chained assignment gives both session fields the same value.
                    poco.CurrentSessionFileExclusions = poco.NextSessionFileExclusions = model.ExclusionList;
                }
                else if (model.FileExclusions != null)
                {
                    poco.CurrentSessionFileExclusions = model.FileExclusions.CurrentSession;
                    poco.NextSessionFileExclusions = model.FileExclusions.NextSession;
                }
                #endregion

            }

            return success;
        }

        /// <summary>
        /// Applies the same file-exclusion rules as the FBWF overload, plus the same precedence for
        /// registry exclusions: ExclusionListReg first, then RegistryExclusions, otherwise the
        /// entity is left unchanged.
        /// </summary>
        protected override bool LoadEntity(WriteFilterUwfPoco poco, WriteFilterUWFModel model)
        {
            bool success = base.LoadEntity(poco, model);

            if (success && poco != null && model != null)
            {
                #region ExclusionList
                if (model.ExclusionList != null)
                {
                    poco.CurrentSessionFileExclusions = poco.NextSessionFileExclusions = model.ExclusionList;
                }
                else if (model.FileExclusions != null)
                {
                    poco.CurrentSessionFileExclusions = model.FileExclusions.CurrentSession;
                    poco.NextSessionFileExclusions = model.FileExclusions.NextSession;
                }
                #endregion

                #region ExclusionListReg
                if (model.ExclusionListReg != null)
                {
                    poco.CurrentSessionRegistryExclusions = poco.NextSessionRegistryExclusions = model.ExclusionListReg;
                }
                else if (model.RegistryExclusions != null)
                {
                    poco.CurrentSessionRegistryExclusions = model.RegistryExclusions.CurrentSession;
                    poco.NextSessionRegistryExclusions = model.RegistryExclusions.NextSession;
                }
                #endregion
            }

            return success;
        }
        #endregion

        #region Load configuration

        /// <summary>
        /// Returns false for a null entity without calling the base. Otherwise it adds the
        /// self-service, pre-launch, login and HTTP settings and rebuilds the store list.
        /// </summary>
        protected override bool ExtractModel(ApplicationProfilPoco appProfilPoco, ref ConfigurationConnectionModel result)
        {
            bool success;
            if (appProfilPoco == null)
                success = false;
            else
            {
                success = base.ExtractModel(appProfilPoco, ref result);

                result.SelfServiceType = appProfilPoco.SelfServiceType;
                result.EnablePreLaunch = appProfilPoco.EnablePreLaunch;
                result.LoginType = appProfilPoco.LoginType;
                result.AuthorizeHttp = appProfilPoco.AuthorizeHttp;

                // Stores is always a new list, empty when the entity has none, so the model does
                // not share its list object with the entity.
                result.Stores = new List<FrontStoreItem>();

                if (appProfilPoco.Stores != null)
                {
                    foreach (var store in appProfilPoco.Stores)
                    {
                        result.Stores.Add(new FrontStoreItem()
                        {
                            StoreDescription = store.StoreDescription,
                            StoreId = store.StoreId,
                            StoreName = store.StoreName,
                            StoreUrl = store.StoreUrl,
                        });
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// The base runs before the null check, so it receives null arguments as well. When either
        /// argument is null, the error is logged and false is returned whatever the base reported.
        /// </summary>
        protected override bool LoadEntity(ApplicationProfilPoco appProfilPoco, ConfigurationConnectionModel appDto)
        {
            bool success = base.LoadEntity(appProfilPoco, appDto);
            if (appProfilPoco != null && appDto != null)
            {
                appProfilPoco.SelfServiceType = appDto.SelfServiceType;
                appProfilPoco.EnablePreLaunch = appDto.EnablePreLaunch;
                appProfilPoco.LoginType = appDto.LoginType;
                appProfilPoco.AuthorizeHttp = appDto.AuthorizeHttp;

                // A null store list on the model leaves the entity's stores untouched; a non-null
                // list, even an empty one, replaces them entirely. An existing collection is
                // cleared in place rather than swapped for a new one.
                if (appDto.Stores != null)
                {
                    if (appProfilPoco.Stores != null)
                        appProfilPoco.Stores.Clear();
                    else
                        appProfilPoco.Stores = new List<CitrixFrontStorePoco>();

                    foreach (var store in appDto.Stores)
                    {
                        appProfilPoco.Stores.Add(new CitrixFrontStorePoco() {
                            StoreDescription = store.StoreDescription,
                            StoreId = store.StoreId,
                            StoreName = store.StoreName,
                            StoreUrl = store.StoreUrl,
                        });
                    }
                }

            }
            else
            {
                this._logger.Error("appProfilPoco is null ? : {0},configurationConnectionModel is null ? : {1}", appProfilPoco == null, appDto == null);
                success = false;
            }

            return success;
        }

        #endregion

        #region Load Agent

        /// <summary>
        /// An agent identity is built only when the entity has a GeneratedHash; without one, the
        /// model's identity is set to null.
        /// </summary>
        protected override bool ExtractModel(AgentPoco agentPoco, ref AgentInfo agentInfo)
        {
            bool success = base.ExtractModel(agentPoco, ref agentInfo);

            if (success)
            {
                if (agentPoco.GeneratedHash != null)
                {
                    NetworkCard[] cards = null;
                    // A NetworkCards string that fails to deserialize is logged and yields an
                    // identity with null cards, instead of failing the whole extraction.
                    try
                    {
                        cards = JsonSerializer.Deserialize<NetworkCard[]>(agentPoco.NetworkCards);
                    }
                    catch (Exception exception)
                    {
                        _logger.Error("Error during deserializing network cards", exception);
                    }
                    agentInfo.AgentIdentity = new AgentIdentity
                    {
                        AgentIdentifier = agentPoco.AgentIdentifier,
                        NetworkCards = cards,
                        GeneratedHash = agentPoco.GeneratedHash,
                        SavedHash = agentPoco.SavedHash
                    };
                }
                else
                    agentInfo.AgentIdentity = null;
            }

            return success;
        }

        /// <summary>
        /// When an identity is present, GeneratedHash and the serialized cards are written, and
        /// SavedHash and DuplicationReason keep their stored values. Without an identity, the
        /// hashes, cards and duplication reason are all reset.
        /// </summary>
        protected override bool LoadEntity(AgentPoco agentPoco, AgentInfo agentInfo)
        {
            bool success = base.LoadEntity(agentPoco, agentInfo);

            if (success)
            {
                if (agentInfo.AgentIdentity != null)
                {
                    agentPoco.GeneratedHash = agentInfo.AgentIdentity.GeneratedHash;
                    // A serialization error is logged, NetworkCards keeps its previous value, and
                    // success is still returned.
                    try
                    {
                        agentPoco.NetworkCards = JsonSerializer.Serialize(agentInfo.AgentIdentity.NetworkCards);
                    }
                    catch (Exception exception)
                    {
                        _logger.Error("Error during serializing network cards", exception);
                    }
                }
                else
                {
                    agentPoco.GeneratedHash = null;
                    agentPoco.DuplicationReason = DuplicationReason.None;
                    agentPoco.SavedHash = null;
                    agentPoco.NetworkCards = null;
                }
            }

            return success;
        }

        #endregion
    }
}
