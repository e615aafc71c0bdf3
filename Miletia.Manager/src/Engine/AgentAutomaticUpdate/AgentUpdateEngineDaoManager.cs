/*
 * Stores and reads the state that the agent automatic-update engine uses: one update-status row
 * per agent, the file-engine record for an updater package, and agent lookups. Each method creates
 * its DAO from the context it is given, so the caller owns the session and transaction. The status
 * fields go through a cycle. SetAgentUpdateStatusAsProcessing raises Processing and stamps
 * LastUpdateTime. SetExpectedVersionAtHello records the target version. Then
 * CheckIsUpdateIsSuccessful, SetProcessingAgentUpdateStatusAsFailed or SetAgentUpdateStatusBlocked
 * settles the outcome. Updater packages are registered or refreshed in the file engine, and the
 * file is swapped into place on disk.
 */
#region Usings

#endregion
namespace Miletia.Manager.Engine.AgentAutomaticUpdate
{
    using Miletia.Common.Logging;
    using Miletia.Common.Manager.CustomTaskEngine;
    using Miletia.Common.Utils;
    using Miletia.Dao;
    using Miletia.Dao.Repository.Common;
    using Miletia.Dao.Repository.File;
    using Miletia.Dao.Repository.WebManager;
    using Miletia.Manager.Common.Domain.Common;
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;
    using Miletia.Manager.Common.Domain.File;
    using Miletia.Manager.Queue;
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Path = System.IO.Path;

    /// <summary>
    /// Thin data-access layer for the update engine. Almost every member is virtual, so any of them
    /// can be overridden.
    /// </summary>
    public class AgentUpdateEngineDaoManager
    {
        public virtual AgentUpdateStatusPoco GetAgentUpdateStatus(IDaoContext context, int agentId)
        {
            return context.Create<DaoAgentUpdateStatus>().GetFromAgent(agentId);
        }

        public virtual int GetUpdateFailedNb(IDaoContext context)
        {
            return context.Create<DaoAgentUpdateStatus>().CountAllAgentsWithFailure();
        }

        /// <summary>
        /// Returns null and logs a warning when no record has the unique name or when FileVersion
        /// does not parse as a System.Version. For example, "2.3.1" parses but "2.3.1-beta" does
        /// not. Selected mirrors the record's Enabled flag.
        /// </summary>
        public virtual AgentUpdateFileInfo GetUpdater(DaoFileEngine daoFile, string fileUniqueName, ILogger logger)
        {
            FileEnginePoco daoFileEnginePoco = daoFile.GetFromUniqueName(fileUniqueName);
            if (daoFileEnginePoco == null)
            {
                logger.Warn("File with unique name '" + fileUniqueName + "' not found.");
                return null;
            }
            Version fileVersion;
            if (!Version.TryParse(daoFileEnginePoco.FileVersion, out fileVersion))
            {
                logger.Warn("Invalid version format for file with unique name '" + fileUniqueName + "': " + daoFileEnginePoco.FileVersion);
                return null;
            }
            return new AgentUpdateFileInfo
            {
                AgentVersion = fileVersion,
                FileId = daoFileEnginePoco.Id,
                FileName = daoFileEnginePoco.UniqueFileName,
                Selected = daoFileEnginePoco.Enabled
            };
        }

        /// <summary>
        /// Registers the package in agentFile's name and moves newAgentFile onto it. It refuses
        /// with a localized error while the target file is locked.
        /// </summary>
        public virtual AgentUpdateFileInfo SetNewAgentUpdater(DaoFileEngine daoFileEngine, FileInfo newAgentFile, Version version, FileInfo agentFile)
        {
            if (daoFileEngine == null)
            {
                throw new ArgumentNullException("daoFileEngine");
            }

            if (newAgentFile == null)
            {
                throw new ArgumentNullException("newAgentFile");
            }

            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            if (agentFile == null)
            {
                throw new ArgumentNullException("agentFile");
            }

            if (Utils.IsFileLocked(agentFile.FullName))
            {
                throw new LocalizedException("Options_AutomaticUpdates_File_Locked");
            }

            // "agent.zip" gives the lookup key "agent". Two packages that differ only by extension
            // share one record.
            string uniqueFileName = Path.GetFileNameWithoutExtension(agentFile.Name);
            FileEnginePoco fileFromDatabase = daoFileEngine.GetFromUniqueName(uniqueFileName);
            if (fileFromDatabase == null)
            {
                // First registration: the record starts Enabled and Available, under the update
                // engine's folder.
                Guid guid = DaoFileBase<FileBasePoco, int>.GetNewGuidForFile();
                fileFromDatabase = new FileEnginePoco
                {
                    Guid = guid,
                    Filename = agentFile.Name,
                    DateCreated = DateTime.UtcNow,
                    Description = null,
                    TotalSize = newAgentFile.Length,
                    Type = newAgentFile.Extension,
                    UniqueFileName = uniqueFileName,
                    Available = true,
                    FolderName = AgentUpdateEngine.FolderName,
                    FileVersion = version.ToString(),
                    Enabled = true
                };
                daoFileEngine.Save(fileFromDatabase);
            }
            else
            {
                // An existing record keeps its Guid, UniqueFileName and Available flag; only the
                // fields below are refreshed, and it is re-enabled.
                fileFromDatabase.DateCreated = DateTime.UtcNow;
                fileFromDatabase.FileVersion = version.ToString();
                fileFromDatabase.Filename = agentFile.Name;
                fileFromDatabase.TotalSize = newAgentFile.Length;
                fileFromDatabase.Type = newAgentFile.Extension;
                fileFromDatabase.FolderName = AgentUpdateEngine.FolderName;
                fileFromDatabase.Enabled = true;
                daoFileEngine.Update(fileFromDatabase);
            }
            // The row is already saved or updated at this point, before the disk swap.
            // File.Replace needs an existing destination, and the null backup argument means no
            // backup copy is kept. Otherwise the file is moved.
            if (File.Exists(agentFile.FullName))
            {
                File.Replace(newAgentFile.FullName, agentFile.FullName, null);
            }
            else
            {
                File.Move(newAgentFile.FullName, agentFile.FullName);
            }

            return new AgentUpdateFileInfo
            {
                AgentVersion = version,
                FileId = fileFromDatabase.Id,
                FileName = fileFromDatabase.UniqueFileName,
                Selected = fileFromDatabase.Enabled
            };
        }

        /// <summary>
        /// True only when NetworkTools accepts the configured DNS name and that name is not
        /// "localhost", ignoring case and surrounding whitespace. If dns is null and the network
        /// check passes, the null-conditional comparison yields true.
        /// </summary>
        public virtual bool CheckIfExternalAddressSet()
        {
            String dns = DaoManagerConfiguration.GetDns();
            if (NetworkTools.CheckExternalAddress(dns))
            {
                return dns?.ToLower().Trim() != "localhost";
            }
            return false;
        }

        public virtual AgentPoco GetAgent(IDaoContext context, int id)
        {
            return context.Create<DaoAgent>().Get(id);
        }

        public virtual AgentPoco GetAgent(IDaoContext context, Guid identifier)
        {
            return context.Create<DaoAgent>().Get(identifier);
        }

        /// <summary>
        /// Returns false without writing anything when the reported version is unparsable, when the
        /// agent has no status row, or when ExpectedVersionAtHello is null or unparsable. Because a
        /// success clears that field, a second hello after a success also returns false.
        /// </summary>
        public virtual bool CheckIsUpdateIsSuccessful(IDaoContext context, int agentId, string agentVersionString)
        {
            Version agentVersion;
            if (!Version.TryParse(agentVersionString, out agentVersion))
            {
                return false;
            }

            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgent(agentId);
            if (agent == null)
            {
                return false;
            }

            Version expectedVersionAtHello;
            if (!Version.TryParse(agent.ExpectedVersionAtHello, out expectedVersionAtHello))
            {
                return false;
            }

            if (expectedVersionAtHello > agentVersion)
            {
                return false;
            }

            // On success the row leaves the processing state and all failure tracking is reset.
            agent.AgentUpdateVersion = agentVersion.ToString();
            agent.ExpectedVersionAtHello = null;
            agent.FailureBlock = false;
            agent.FailureCount = 0;
            agent.Processing = false;

            dao.Update(agent);

            return true;
        }

        /// <summary>
        /// Clears the failure flags and the processing flag, but writes only if one of them was
        /// set, so an already-clean row causes no update.
        /// </summary>
        public virtual void UpdateAgentUpdateStatus(IDaoContext context, int agentId, Version agentVersion)
        {
            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgent(agentId);

            if (agent != null)
            {
                if (agent.FailureBlock || agent.Processing || agent.FailureCount != 0)
                {
                    agent.FailureBlock = false;
                    agent.Processing = false;
                    agent.FailureCount = 0;

                    dao.Update(agent);
                }
            }

            // These version fields are assigned on the loaded entity after the method's only
            // dao.Update call, and no further Update follows in this method.
            if (agent != null && agentVersion != null)
            {
                agent.AgentUpdateVersion = agentVersion.ToString();
                agent.ExpectedVersionAtHello = null;
            }
        }

        /// <summary>
        /// Looks the row up only through GetFromAgentProcessingUpdate. It sets FailureBlock but
        /// leaves Processing and FailureCount unchanged.
        /// </summary>
        public virtual void SetAgentUpdateStatusBlocked(IDaoContext context, int agentId)
        {
            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgentProcessingUpdate(agentId);
            if (agent != null)
            {
                agent.FailureBlock = true;
                dao.Update(agent);
            }
        }

        internal IList<int> GetAllConnectedAndOutdated(IDaoContext context, string fileVersion, int mqttLoad, OSFamily osFamily)
        {
            return context.Create<DaoAgent>().GetAllConnectedAndOutdated(fileVersion, mqttLoad, osFamily);
        }

        /// <summary>
        /// Returns the new failure count, for example 2 becoming 3. It returns 0 when no processing
        /// row was found, so any recorded failure returns at least 1.
        /// </summary>
        public virtual int SetProcessingAgentUpdateStatusAsFailed(IDaoContext context, int agentId)
        {
            int failureCount = 0;
            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgentProcessingUpdate(agentId);
            // The Processing flag is checked again on the returned row, so a row whose flag is
            // already false is not counted twice.
            if (agent != null && agent.Processing)
            {
                agent.Processing = false;
                agent.ExpectedVersionAtHello = null;
                agent.FailureBlock = false;
                failureCount = agent.FailureCount + 1;
                agent.FailureCount = failureCount;
                dao.Update(agent);
            }

            return failureCount;
        }

        /// <summary>
        /// Creates the status row on the agent's first update. An existing row keeps its
        /// FailureCount, FailureBlock and ExpectedVersionAtHello.
        /// </summary>
        public virtual void SetAgentUpdateStatusAsProcessing(IDaoContext context, int agentId, string version)
        {
            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgent(agentId);

            if (agent != null)
            {
                agent.Processing = true;
                agent.AgentUpdateVersion = version;
                agent.LastUpdateTime = DateTime.UtcNow;
                dao.Update(agent);
            }
            else
            {
                agent = new AgentUpdateStatusPoco
                {
                    Processing = true,
                    LastUpdateTime = DateTime.UtcNow,
                    Agent = context.Transaction.Session.Load<AgentEnrolledViewPoco>(agentId),
                    AgentUpdateVersion = version
                };
                dao.Save(agent);
            }
        }

        /// <summary>
        /// Either refreshes the given record or creates one. In both cases the record is left
        /// unavailable, and Filename becomes fileName plus extension, such as "agent" + ".zip". An
        /// existing record has its Size reset to 0 and keeps its folder, Enabled flag and unique
        /// name. A new record is created disabled, in folderName.
        /// </summary>
        public FileEnginePoco SaveNewAgentUpdaterFromMenu(DaoContext context, FileEnginePoco newFile, string fileName, string extension, string version, long size, string folderName)
        {
            DaoFileEngine daoFileEngine = context.Create<DaoFileEngine>();

            if (newFile != null)
            {
                newFile.FileVersion = version.ToString();
                newFile.DateCreated = DateTime.UtcNow;
                newFile.Size = 0;
                newFile.TotalSize = size;
                newFile.Type = extension;
                newFile.Available = false;
                newFile.Filename = fileName + extension;
                daoFileEngine.Update(newFile);
            }
            else
            {
                newFile = new FileEnginePoco
                {
                    Guid = DaoFileBase<FileBasePoco, int>.GetNewGuidForFile(),
                    Filename = fileName + extension,
                    DateCreated = DateTime.Now,
                    TotalSize = size,
                    Type = extension,

                    UniqueFileName = fileName,
                    FileVersion = version,
                    FolderName = folderName,
                    Enabled = false,
                    Available = false,
                };
                daoFileEngine.Save(newFile);
            }
            return newFile;
        }

        /// <summary>
        /// Allows a retry when the agent has no status row, or when LastUpdateTime plus waitTime
        /// hours lies strictly in the past. For example, a row stamped 10:00 UTC with waitTime 2
        /// allows it only after 12:00 UTC.
        /// </summary>
        public virtual bool CheckIsTimingIsOkAfterErrorOnUpdate(IDaoContext context, int agentId, int waitTime)
        {
            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgent(agentId);
            if(agent!=null)
            {
                return (agent.LastUpdateTime.AddHours(waitTime) < DateTime.UtcNow);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Does nothing when the agent has no status row. If a row exists, a null updateVersion
        /// throws on ToString.
        /// </summary>
        public virtual void SetExpectedVersionAtHello(IDaoContext context, int agentElementId, Version updateVersion)
        {
            DaoAgentUpdateStatus dao = context.Create<DaoAgentUpdateStatus>();
            AgentUpdateStatusPoco agent = dao.GetFromAgent(agentElementId);
            if (agent != null)
            {
                agent.ExpectedVersionAtHello = updateVersion.ToString();
                dao.Update(agent);
            }
        }

        /// <summary>
        /// Returns null when the agent id is unknown. Otherwise it copies the agent's id, agent
        /// version, OS family and .NET version into a task-engine identifier.
        /// </summary>
        internal CustomTaskEngineIdentifier GetCustomTaskEngineIdentifierFromAgentId(IDaoContext context, int agentId)
        {
            DaoAgent dao = context.Create<DaoAgent>();
            CustomTaskEngineIdentifier customTaskEngineIdentifier = null;
            AgentPoco agent = dao.Get(agentId);
            if (agent != null)
            {
                customTaskEngineIdentifier = new CustomTaskEngineIdentifier
                {
                    Id = agent.Id,
                    DeviceAgentVersion = agent.DeviceAgentVersion,
                    OSFamily = agent.OSFamily,
                    DotNetVersion = agent.DotNetFrameworkVersion
                };
            }

            return customTaskEngineIdentifier;
        }
    }
}
