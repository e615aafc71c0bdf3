/*
 * Queues Windows Update deltas reported by agents as database rows, then drains that queue one
 * item per transaction. Each item is merged into per-agent history entries or per-agent update
 * links, plus shared update metadata: categories, localizations, CVEs, KB articles and
 * supersedence links. AddToQueue saves the row inside the caller's transaction and signals the
 * queue worker only once that transaction commits. DequeueNext, the worker's callback, applies an
 * item and deletes it in the same transaction, so a failure rolls back both and leaves the row
 * queued. Per-agent summary rows are recomputed by the UpdatePatchManagementAgentInformation
 * overloads, and refresh notifications run on a background task after commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Miletia.Async;
using Miletia.Common.Logging;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Common.PatchManagement;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.PatchManagement;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.PatchManagement;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using HistoryDelta = Miletia.Web.Api.Models.PatchManagement.WindowsUpdate.HistoryDelta;
using HistoryDeltaPoco = Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate.HistoryDeltaPoco;
using Logger = Miletia.Common.Logging.Logger;
using ServiceStartMode = Miletia.Common.NativeModels.ServiceStartMode;
using Update = Miletia.Web.Api.Models.PatchManagement.WindowsUpdate.Update;

namespace Miletia.Manager.Engines.PatchManagement
{
    public class PatchManagementEngine
    {
        /// <summary>
        /// Creates the singleton engine; any exception is logged and not rethrown, so a failed
        /// first call leaves Instance unset for callers that dereference it.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // EnsureInitialized publishes one engine into _instance; after a successful call,
                // later calls reuse that engine and its worker rather than building new ones.
                Instance = LazyInitializer.EnsureInitialized(
                    ref _instance,
                    () => new PatchManagementEngine(new DaoFactory(), AsyncRequestEngine.Instance));
            }
            catch (Exception exception)
            {
                Logger.GetLogger(typeof(PatchManagementEngine)).Error(
                    "Unable to initialize the patch management engine",
                    exception);
            }
        }
        public static PatchManagementEngine Instance { get; private set; }
        /// <summary>
        /// Compared with each inventory service's TechnicalName during migration to derive the
        /// service-disabled flag.
        /// </summary>
        public const string WINDOWS_UPDATE_SERVICE_NAME = "wuauserv";

        /// <summary>
        /// Backing reference handed to LazyInitializer; Instance is assigned from it once
        /// initialization succeeds.
        /// </summary>
        private static PatchManagementEngine _instance;
        private readonly DaoFactory _daoFactory;
        private readonly AsyncRequestEngine _asyncEngine;
        /// <summary>
        /// Drives DequeueNext; signalled at construction and after every committed AddToQueue
        /// transaction.
        /// </summary>
        private readonly PatchManagementQueueWorker _queueWorker;
        private readonly ILogger _logger;

        /// <summary>
        /// Wires DequeueNext into the queue worker with retry delays between 5 seconds and 1
        /// minute, then signals it at once.
        /// </summary>
        internal PatchManagementEngine(DaoFactory daoFactory, AsyncRequestEngine asyncEngine)
        {
            _logger = Logger.GetLogger(this, "PatchManagement");

            _asyncEngine = asyncEngine;
            _daoFactory = daoFactory;

            // The failure callback only logs; the attempt count and the delay before the next try
            // come from the worker.
            _queueWorker = new PatchManagementQueueWorker(
                processNext: DequeueNext,
                onFailure: (exception, attempt, delay) =>
                {
                    _logger.Error(
                        $"Patch Management queue failed; attempt={attempt}, retry in {delay.TotalSeconds}s",
                        exception);
                },
                initialRetryDelay: TimeSpan.FromSeconds(5),
                maximumRetryDelay: TimeSpan.FromMinutes(1));

            // Signalling at startup lets rows already in the queue table be processed without
            // waiting for a new AddToQueue.
            StartDequeue();
        }

        /// <summary>
        /// Schedules the patch management and device list refreshes on a thread-pool task and
        /// returns without waiting for them, so their exceptions are not seen here.
        /// </summary>
        private void NotifyPatchManagement(AgentPoco agent)
        {
            // Identifier and groups are read on the calling thread, so the background task
            // captures only these plain values, not the entity.
            Guid agentId = agent.AgentIdentifier;
            int[] groups = agent.GetGroups();

            Task.Run(() =>
            {
                _asyncEngine.RefreshPatchManagement(agentId, groups);
                _asyncEngine.RefreshDevicesList();
            });
        }

        /// <summary>
        /// Stores a history delta as a queue row in the caller's transaction; the caller must
        /// commit for the row to be kept and for the worker to be woken.
        /// </summary>
        public void AddToQueue(DaoContext daoContext, AgentPoco agent, HistoryDelta model)
        {
            _logger.Info(
                $"Add {nameof(HistoryDelta)} item for agent {agent.Id} to queue");

            try
            {
                HistoryDeltaPoco poco = new HistoryDeltaPoco
                {
                    AgentId = agent.Id,
                    CreatedAt = DateTime.UtcNow,
                    Data = model
                };

                // Any failure while saving, including a missing transaction, surfaces to the
                // caller as a PatchManagementException with the original as inner exception.
                DaoUtils.Save(daoContext.Transaction, poco);
                // Subscribing to commit instead of signalling now means the worker never looks for
                // a row that is still uncommitted; each call adds another handler, so queuing
                // several items on one context signals once per item.
                daoContext.TransactionCommitted += StartDequeue;
            }
            catch (Exception exception)
            {
                throw new PatchManagementException("Unable to add HistoryDelta to queue", exception);
            }
        }

        /// <summary>
        /// Same flow for extended history deltas; the stored row type selects the branch
        /// DequeueNext uses for it.
        /// </summary>
        public void AddToQueue(DaoContext daoContext, AgentPoco agent, HistoryDeltaExtended model)
        {
            _logger.Info(
                $"Add {nameof(HistoryDelta)} item for agent {agent.Id} to queue");

            try
            {
                HistoryDeltaExtendedPoco poco = new HistoryDeltaExtendedPoco
                {
                    AgentId = agent.Id,
                    CreatedAt = DateTime.UtcNow,
                    Data = model
                };

                DaoUtils.Save(daoContext.Transaction, poco);
                daoContext.TransactionCommitted += StartDequeue;
            }
            catch (Exception exception)
            {
                throw new PatchManagementException("Unable to add HistoryDelta to queue", exception);
            }
        }

        /// <summary>
        /// Same flow for an update-list delta; when processed, it also resets the agent's search
        /// status to Idle.
        /// </summary>
        public void AddToQueue(DaoContext daoContext, AgentPoco agent, WindowsUpdatesDelta model)
        {
            _logger.Info(
                $"Add {nameof(WindowsUpdatesDelta)} item for agent {agent.Id} to queue");

            try
            {
                WindowsUpdatesDeltaPoco poco = new WindowsUpdatesDeltaPoco
                {
                    AgentId = agent.Id,
                    CreatedAt = DateTime.UtcNow,
                    Data = model
                };

                DaoUtils.Save(daoContext.Transaction, poco);
                daoContext.TransactionCommitted += StartDequeue;
            }
            catch (Exception exception)
            {
                throw new PatchManagementException(
                    "Unable to add WindowsUpdatesDelta to queue",
                    exception);
            }
        }

        /// <summary>
        /// Only wakes the worker; the actual work happens in DequeueNext.
        /// </summary>
        private void StartDequeue()
        {
            _queueWorker.Signal();
        }

        /// <summary>
        /// Processes at most one queue item in its own transaction and session. Returns false when
        /// the queue is empty, true after a successful commit, and rethrows any error after logging
        /// it.
        /// </summary>
        private bool DequeueNext()
        {
            PatchManagementQueueItemPoco pollResultPoco = null;
            DaoTransaction transaction = null;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Kept current at each stage so the catch block can log where processing stopped, such
            // as "stage=read next item".
            string operation = "stage=open session";

            try
            {
                transaction = _daoFactory.CreateDaoTransaction();
                DaoAgent daoAgent = _daoFactory.Create<DaoAgent>(transaction);
                DaoPatchManagement daoPatchManagement = 
                    _daoFactory.Create<DaoPatchManagement>(transaction);

                transaction.Begin();
                // A transaction that does not become active is treated as a failure, which goes to
                // the catch block and then the worker's retry.
                if (!transaction.IsActive)
                {
                    throw new PatchManagementException("Unable to begin queue transaction");
                }

                operation = "stage=read next item";
                // Which row counts as next is decided by the DAO; null means the queue is empty.
                PatchManagementQueueItemPoco nextItem = daoPatchManagement.GetNextItem();

                if (nextItem == null)
                {
                    // The empty read is committed so the finally block has nothing to roll back; a
                    // failed commit is raised as an error.
                    if (!transaction.Commit())
                    {
                         throw new PatchManagementException("Unable to finish empty queue transaction");
                    }
                    _logger.Info(
                        "No more item found to process, waiting for queue signal");
                    return false;
                }

                pollResultPoco = nextItem;
                operation = 
                    $"item={pollResultPoco.Id}, agent={pollResultPoco.AgentId}, type={pollResultPoco.GetType().Name}, stage=process";
                _logger.Info(
                    $"Processing Patch Management queue: {operation}, age={(DateTime.UtcNow - pollResultPoco.CreatedAt).TotalSeconds:F0}s");

                // An item whose agent no longer exists skips every branch and falls through to
                // deletion, so it cannot block the queue.
                AgentPoco agentPoco = daoAgent.Get(pollResultPoco.AgentId);
                if (agentPoco == null)
                {
                    _logger.Warn($"Agent not found with id {pollResultPoco.AgentId} => delete item");
                }
                else if (pollResultPoco is HistoryDeltaPoco historyDeltaPoco)
                {
                    // This branch and the extended branch each first call a different bulk history
                    // delete for the agent, then merge the delta with a different key type: Guid
                    // here, string there.
                    daoPatchManagement.DeleteAllHistoryEntriesWithThumbprints(agentPoco);
                    Process<HistoryDelta, Guid>(daoPatchManagement, agentPoco, historyDeltaPoco.Data);

                    // Notification is tied to commit, so it fires only if the merge is actually
                    // saved; the safe wrapper keeps notification errors from escaping the commit.
                    transaction.TransactionCommitted += () => NotifyPatchManagementSafely(agentPoco);
                }
                else if (pollResultPoco is HistoryDeltaExtendedPoco historyDeltaExtendedPoco)
                {
                    daoPatchManagement.DeleteAllHistoryEntriesWithFingerprints(agentPoco);
                    Process<HistoryDeltaExtended, string>(daoPatchManagement, agentPoco, historyDeltaExtendedPoco.Data);

                    transaction.TransactionCommitted += () => NotifyPatchManagementSafely(agentPoco);
                }
                else if (pollResultPoco is WindowsUpdatesDeltaPoco windowsUpdatesDeltaPoco)
                {
                    // Rows for added, updated and deleted updates are written before the agent
                    // info is recomputed, so the update counts computed next already include this
                    // delta.
                    Process(daoPatchManagement, agentPoco, windowsUpdatesDeltaPoco.Data);
                    
                    // Passing Idle marks the agent's search as finished; this call also registers
                    // its own notification on commit.
                    UpdatePatchManagementAgentInformation(
                        transaction, 
                        agentPoco, 
                        SearchStatus.Idle);
                }
                else
                {
                    // An unknown row type throws before the delete, so the transaction is rolled
                    // back and the row stays queued.
                    throw new PatchManagementException(
                        $"Unsupported queue item type: {pollResultPoco.GetType().Name}");
                }

                // Deleting the item in the same transaction that applied it makes applying and
                // dequeuing succeed or fail together.
                DaoUtils.Delete(transaction, nextItem);

                operation = 
                    $"item={pollResultPoco.Id}, agent={pollResultPoco.AgentId}, stage=commit";
                // Commit reports failure through its return value, so false is turned into an
                // exception here.
                if (!transaction.Commit())
                {
                    throw new PatchManagementException("Unable to commit the processed item");
                }

                _logger.Info(
                    $"Patch Management queue committed: {operation}, elapsed={stopwatch.ElapsedMilliseconds}ms, lastSuccessUtc={DateTime.UtcNow:O}");
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(
                    $"Patch Management queue error: {operation}, elapsed={stopwatch.ElapsedMilliseconds}ms",
                    exception);
                // Rethrowing lets the worker's onFailure callback log the attempt and schedule the
                // retry.
                throw;
            }
            finally
            {
                // On any path that did not commit, the still-active transaction is rolled back;
                // the session is closed even if the rollback throws.
                try
                {
                    if (transaction?.IsActive == true)
                    {
                        transaction.Rollback();
                    }
                }
                finally
                {
                    transaction?.CloseSession();
                }
            }
        }

        /// <summary>
        /// Catches and logs errors from scheduling, so commit handlers that call this never throw.
        /// </summary>
        private void NotifyPatchManagementSafely(AgentPoco agent)
        {
            try
            {
                NotifyPatchManagement(agent);
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to schedule Patch Management refresh", exception);
            }
        }

        /// <summary>
        /// Merges a history delta into the agent's stored history entries: deletes first, then
        /// updates existing entries, then adds. Added entries that already exist are updated
        /// instead of duplicated.
        /// </summary>
        private void Process<T, U>(DaoPatchManagement daoPatchManagement,
                             AgentPoco agent, T model) where T : CommonHistoryDelta<U, T>
        {
            // When the delta names an UpdateId, it is resolved to the stored update, which is
            // passed to every lookup and delete below. An unknown update resolves to null, the
            // same as no UpdateId.
            UpdatePoco update = 
                model.UpdateId == null? null : daoPatchManagement.GetWindowsUpdate((Guid)model.UpdateId);

            //Delete
            if (model.Deleted != null && model.Deleted.Length > 0)
            {
                // Deleted identifiers go to the DAO in one call for this agent and resolved
                // update.
                daoPatchManagement.DeleteHistoryEntries(agent, model.Deleted, update, 50);
            }

            //Update
            if (model.Updated != null && model.Updated.Length > 0)
            {
                // Updated entries that have no stored match are ignored; only the Added section
                // creates rows.
                foreach (UpdateHistoryEntry updatedUpdateHistoryEntry in model.Updated)
                {
                    // For a HistoryDelta the key is the entry's Fingerprint rendered as text
                    // through interpolation; for other delta types it is the Thumbprint as is.
                    string thumbprintOrFingerprint =
                        model is HistoryDelta ? $"{updatedUpdateHistoryEntry.Fingerprint}" :
                                                updatedUpdateHistoryEntry.Thumbprint;
                    UpdateHistoryEntryPoco poco =
                        daoPatchManagement.Get(agent, thumbprintOrFingerprint, update);
                    if (poco != null)
                    {
                        Update(poco, updatedUpdateHistoryEntry);
                        daoPatchManagement.Update(poco);
                    }
                }
            }
            
            //Add
            if (model.Added != null && model.Added.Length > 0)
            {
                foreach (UpdateHistoryEntry addedUpdateHistoryEntry in model.Added)
                {
                    string thumbprintOrFingerprint =
                        model is HistoryDelta ? $"{addedUpdateHistoryEntry.Fingerprint}" :
                                                addedUpdateHistoryEntry.Thumbprint;
                    UpdateHistoryEntryPoco poco =
                        daoPatchManagement.Get(agent, thumbprintOrFingerprint, update);
                    if (poco != null)
                    {
                        Update(poco, addedUpdateHistoryEntry);
                        daoPatchManagement.Update(poco);
                    }
                    else
                    {
                        // A new entry is keyed by agent and the chosen key, and takes the update
                        // identifier from the entry itself, not from the delta's UpdateId.
                        poco = new UpdateHistoryEntryPoco(agent, thumbprintOrFingerprint, 
                                                          addedUpdateHistoryEntry.UpdateIdentifier);
                        Update(poco, addedUpdateHistoryEntry);
                        daoPatchManagement.Save(poco);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the reported fields onto the stored entry, then derives KBArticle from the title.
        /// Three patterns are tried in order and the first match wins; if the title is blank or
        /// nothing matches, KBArticle keeps its previous value.
        /// </summary>
        private void Update(UpdateHistoryEntryPoco poco, UpdateHistoryEntry model)
        {
            poco.Title = model.Title;
            poco.Description = model.Description;
            poco.Date = model.Date;
            poco.Description = model.Description;
            poco.SupportUrl = model.SupportUrl?.ToString();
            poco.ErrorCode = model.ErrorCode;
            poco.ErrorMessage = model.ErrorMessage;
            poco.Operation = model.Operation;
            poco.ResultCode = model.ResultCode;
            poco.ServerSelection = model.ServerSelection;
            poco.ServiceId = model.ServiceIdentifier ?? default(Guid);
            poco.Category = model.Category;

            if (string.IsNullOrWhiteSpace(model.Title))
            {
                return;
            }
            
            // Example: "Security Update (KB5005565)" yields "KB5005565"; because matching ignores
            // case, "kb123" is kept as "kb123" with its original casing.
            Match match = model.Title.MatchRegex("(?<KB>KB[0-9]+)", RegexOptions.IgnoreCase);
            if (match != null && match.Success)
            {
                poco.KBArticle = match.Groups["KB"].Value;
                return;
            }

            // Reached only when the title has no "KB" number. Example: "Update 5005565 ko" yields
            // "KB5005565", with the prefix added here.
            Match match2 = model.Title.MatchRegex("(?<KB>[0-9]+)\\s+ko", RegexOptions.IgnoreCase);
            if (match2 != null && match2.Success)
            {
                poco.KBArticle = $"KB{match2.Groups["KB"].Value}";
                return;
            }
            
            // Last fallback. Example: "Ko5005565" yields "KB5005565"; a title matching none of the
            // three patterns leaves KBArticle untouched.
            Match match3 = model.Title.MatchRegex("Ko(?<KB>[0-9]+)", RegexOptions.IgnoreCase);
            if (match3 != null && match3.Success)
            {
                poco.KBArticle = $"KB{match3.Groups["KB"].Value}";
                return;
            }
        }

        /// <summary>
        /// Merges an update-list delta into the agent's update links, in the order delete, update,
        /// add. Added updates that are already linked are refreshed instead of duplicated.
        /// </summary>
        private void Process(DaoPatchManagement daoPatchManagement,
                             AgentPoco agent, WindowsUpdatesDelta model)
        {
            //Delete
            if (model.Deleted != null && model.Deleted.Length > 0)
            {
                // Removes the agent's links for every identifier listed as deleted in a single DAO
                // call.
                daoPatchManagement.DeleteWindowsUpdates(agent, model.Deleted, 50);
            }

            //Update
            if (model.Updated != null && model.Updated.Length > 0)
            {
                // Updated entries with no existing agent link are skipped; only Added creates
                // links.
                foreach (Update updatedUpdate in model.Updated)
                {
                    AgentUpdatePoco poco = daoPatchManagement.Get(agent, updatedUpdate.Identifier);
                    if (poco != null)
                    {
                        Update(daoPatchManagement, poco, updatedUpdate);
                        daoPatchManagement.Update(poco);
                    }
                }
            }
            
            //Add
            if (model.Added != null && model.Added.Length > 0)
            {
                foreach (Update addedUpdate in model.Added)
                {
                    AgentUpdatePoco poco = daoPatchManagement.Get(agent, addedUpdate.Identifier);
                    if (poco != null)
                    {
                        Update(daoPatchManagement, poco, addedUpdate);
                        daoPatchManagement.Update(poco);
                    }
                    else
                    {
                        // The update row is shared by every agent and looked up by identifier. If
                        // none exists yet, a row holding only the identifier is saved first so the
                        // new link can reference it; the following Update fills in the rest.
                        UpdatePoco update = daoPatchManagement.GetWindowsUpdate(addedUpdate.Identifier);
                        if (update == null)
                        {
                            update = new UpdatePoco
                            {
                                Identifier = addedUpdate.Identifier
                            };
                            daoPatchManagement.Save(update);
                        }

                        poco = new AgentUpdatePoco(agent, update);
                        Update(daoPatchManagement, poco, addedUpdate);
                        daoPatchManagement.Save(poco);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the shared update row first, then the agent-specific flags, and finally
        /// derives the agent's status from them.
        /// </summary>
        private void Update(DaoPatchManagement daoPatchManagement, 
                            AgentUpdatePoco poco, Update model)
        {
            Update(daoPatchManagement, poco.Update, model);
            poco.IsDownloaded = model.IsDownloaded;
            poco.IsInstalled = model.IsInstalled;
            poco.IsPresent = model.IsPresent;
            poco.MaxDownloadSize = (long)model.MaxDownloadSize;
            poco.Category = model.Category;

            // The first matching rule wins. Installed beats everything, a downloaded update is
            // Ready, and an unaccepted EULA blocks installation. Otherwise the stored
            // AllowInstallation setting on the link, which is not in the report, chooses between
            // WillBeInstalled and NotInstalled.
            if (model.IsInstalled)
            {
                poco.Status = AgentUpdateStatus.Installed;
            }
            else if (model.IsDownloaded)
            {
                poco.Status = AgentUpdateStatus.Ready;
            }
            else if (!model.EulaAccepted)
            {
                poco.Status = AgentUpdateStatus.NotInstalled_EulaNotAccepted;
            }
            else if (poco.AllowInstallation)
            {
                poco.Status = AgentUpdateStatus.NotInstalled_WillBeInstalled;
            }
            else
            {
                poco.Status = AgentUpdateStatus.NotInstalled;
            }
        }

        /// <summary>
        /// Overwrites the shared update row with the latest report. Because the row is shared by
        /// all agents, the most recent report from any agent sets these fields. Localization is
        /// upserted for the report's culture.
        /// </summary>
        private void Update(DaoPatchManagement daoPatchManagement, 
                            UpdatePoco poco, Update model)
        {
            poco.AutoSelect = model.AutoSelectOnWebSites;
            poco.AutoDownload = model.AutoDownload;
            poco.AutoSelection = model.AutoSelection;
            poco.EulaAccepted = model.EulaAccepted;

            ProcessCategories(daoPatchManagement, poco, model.Categories);

            // Looked up by identifier and culture; a new row stores only the two-letter language
            // name, for example "en" for en-US.
            var localization = daoPatchManagement.GetLocalization(model.Identifier, model.Culture);
            if (localization == null)
            {
                localization = new WindowsUpdateLocalizationPoco
                {
                    Identifier = model.Identifier,
                    Culture = model.Culture.TwoLetterISOLanguageName,
                    Description = model.Description,
                    Title = model.Title,
                    Eula = model.Eula,
                    MoreInfoUrls = model.MoreInfoUrls?.Select(x => x.OriginalString).ToArray()
                };
                daoPatchManagement.Save(localization);
            }
            else
            { 
                localization.Title = model.Title;
                localization.Description = model.Description;
                localization.Eula = model.Eula;
                localization.MoreInfoUrls = 
                    model.MoreInfoUrls?.Select(x => x.OriginalString).ToArray();
                daoPatchManagement.Update(localization);
            }

            // CVE, superseded and KB lists are each synced to match the report exactly; an empty
            // or null list clears the stored collection.
            ProcessCVEs(daoPatchManagement, poco, model.CommonVulnerabilitiesAndExposures);
            ProcessSupersededUpdates(daoPatchManagement, poco, model.SupersededUpdates);

            poco.DeploymentAction = model.DeploymentAction;
            poco.InstallationCanRequestUserInput = model.InstallationCanRequestUserInput;
            poco.InstallationImpact = model.InstallationImpact;
            poco.InstallationRebootBehavior = model.InstallationRebootBehavior;
            poco.IsMandatory = model.IsMandatory;
            poco.IsUninstallable = model.IsUninstallable;
            ProcessKBArticles(daoPatchManagement, poco, model.KBArticles);
            // SpecifyKind labels the value as UTC without shifting it: 10:00 with unspecified kind
            // stays 10:00, now marked as UTC.
            DateTime date = DateTime.SpecifyKind(model.LastDeploymentChangeTime, DateTimeKind.Utc);
            poco.LastDeploymentChangeTime = date;
            poco.RebootRequired = model.RebootRequired;
            poco.Severity = model.Severity;
            poco.UpdateType = model.Type;
            poco.UninstallationCanRequestUserInput = model.UninstallationCanRequestUserInput;
            poco.UninstallationImpact = model.UninstallationImpact;
            poco.UninstallationRebootBehavior = model.UninstallationRebootBehavior;

            // Saves the shared row once, after all collections and scalar fields are set.
            daoPatchManagement.Update(poco);
        }

        /// <summary>
        /// Makes the update's KB article set equal the reported names. Missing articles are removed
        /// and new ones are added, reusing an existing article row by name or creating one. Names
        /// are compared exactly and case-sensitively.
        /// </summary>
        private void ProcessKBArticles(DaoPatchManagement daoPatchManagement, 
                                       UpdatePoco poco, string[] kbArticles)
        {
            if (daoPatchManagement == null)
            {
                throw new ArgumentNullException(nameof(daoPatchManagement));
            }
            if (poco == null)
            {
                throw new ArgumentNullException(nameof(poco));
            }

            // Forces the lazy collection to load so the clear, snapshot and membership checks
            // below see its real contents.
            NHibernate.NHibernateUtil.Initialize(poco.KnowledgeBaseArticles);

            if (kbArticles == null || kbArticles.Length == 0)
            {
                poco.KnowledgeBaseArticles.Clear();
                return;
            }

            // Iterates over a snapshot because items are removed from the live collection.
            // Example: stored {A, B} and reported {B, C} removes A here and adds C below.
            foreach (KnowledgeBaseArticlePoco kbArticlePoco in
                poco.KnowledgeBaseArticles.ToArray())
            {
                if (!kbArticles.Contains(kbArticlePoco.Name))
                {
                    poco.KnowledgeBaseArticles.Remove(kbArticlePoco);
                }
            }

            foreach (string kbArticle in kbArticles)
            {
                if (poco.KnowledgeBaseArticles.All(x => x.Name != kbArticle))
                {
                    KnowledgeBaseArticlePoco kbArticlePoco = 
                        daoPatchManagement.GetKnowledgeBaseArticle(kbArticle);
                    if (kbArticlePoco == null)
                    {
                        kbArticlePoco = new KnowledgeBaseArticlePoco { Name = kbArticle };
                        daoPatchManagement.Save(kbArticlePoco);
                    }
                    poco.KnowledgeBaseArticles.Add(kbArticlePoco);
                }
            }
        }

        /// <summary>
        /// Syncs supersedence on both sides: this update's SupersededUpdates and each other
        /// update's SupersedingUpdates are kept in step.
        /// </summary>
        private void ProcessSupersededUpdates(DaoPatchManagement daoPatchManagement, 
                                              UpdatePoco poco, Guid[] supersededUpdates)
        {
            if (daoPatchManagement == null)
            {
                throw new ArgumentNullException(nameof(daoPatchManagement));
            }
            if (poco == null)
            {
                throw new ArgumentNullException(nameof(poco));
            }

            NHibernate.NHibernateUtil.Initialize(poco.SupersededUpdates);

            if (supersededUpdates == null || supersededUpdates.Length == 0)
            {
                poco.SupersededUpdates.Clear();
                return;
            }

            foreach (UpdatePoco supersededUpdatePoco in
                poco.SupersededUpdates.ToArray())
            {
                if (!supersededUpdates.Contains(supersededUpdatePoco.Identifier))
                {
                    // Unlinks both directions and saves the other update so its side of the
                    // relation is persisted too.
                    supersededUpdatePoco.SupersedingUpdates.Remove(poco);
                    poco.SupersededUpdates.Remove(supersededUpdatePoco);
                    daoPatchManagement.Update(supersededUpdatePoco);
                }
            }

            foreach (Guid supersededUpdate in supersededUpdates)
            {
                if (poco.SupersededUpdates.All(x => x.Identifier != supersededUpdate))
                {
                    UpdatePoco supersededUpdatePoco = daoPatchManagement.GetWindowsUpdate(supersededUpdate);
                    if (supersededUpdatePoco == null)
                    {
                        // An update not yet known is created with only its identifier and a
                        // back-link; a later report of that update finds it by identifier and
                        // fills in the rest.
                        supersededUpdatePoco = new UpdatePoco { Identifier = supersededUpdate };
                        supersededUpdatePoco.SupersedingUpdates.Add(poco);
                        daoPatchManagement.Save(supersededUpdatePoco);
                    }
                    else if (supersededUpdatePoco.SupersedingUpdates.All(x => x.Identifier != poco.Identifier))
                    {
                        // The back-link is added only if absent, so repeated reports do not
                        // duplicate this update in the other row's SupersedingUpdates.
                        supersededUpdatePoco.SupersedingUpdates.Add(poco);
                        daoPatchManagement.Update(supersededUpdatePoco);
                    }

                    poco.SupersededUpdates.Add(supersededUpdatePoco);
                }
            }
        }

        /// <summary>
        /// Upserts each reported category and its localized text, then links to the update every
        /// reported category it does not already have. An empty or null list clears all links.
        /// </summary>
        private void ProcessCategories(DaoPatchManagement daoPatchManagement, 
                                       UpdatePoco poco, Category[] categories)
        {
            if (daoPatchManagement == null)
            {
                throw new ArgumentNullException(nameof(daoPatchManagement));
            }
            if (poco == null)
            {
                throw new ArgumentNullException(nameof(poco));
            }

            NHibernate.NHibernateUtil.Initialize(poco.Categories);

            if (categories == null || categories.Length == 0)
            {
                poco.Categories.Clear();
                return;
            }

            // Collects the category rows in report order for the linking passes below.
            IList<WindowsUpdateCategoryPoco> pocos = new List<WindowsUpdateCategoryPoco>();

            foreach (Category category in categories)
            {
                WindowsUpdateCategoryPoco categoryPoco = 
                    daoPatchManagement.GetCategory(category.Identifier);
                if (categoryPoco == null)
                {
                    categoryPoco = new WindowsUpdateCategoryPoco
                    {
                        Identifier = category.Identifier,
                        Type = category.Type
                    };
                    daoPatchManagement.Save(categoryPoco);
                }
                else
                {
                    // An existing category's type is overwritten by the latest report.
                    categoryPoco.Type = category.Type;
                    daoPatchManagement.Update(categoryPoco);
                }

                // Category text goes into the same localization table as update text, keyed by the
                // category identifier, and fills Name instead of Title.
                ProcessLocalization(daoPatchManagement, category.Identifier, 
                                    category.Culture, category.Name, category.Description);

                pocos.Add(categoryPoco);
            }

            foreach (var categoryPoco in poco.Categories.ToArray())
            {
                if (pocos.All(x => x.Identifier != poco.Identifier))
                {
                    poco.Categories.Remove(categoryPoco);
                }
            }

            // Links each collected category that is not yet attached, matching on category
            // Identifier, so a category appearing twice in the report is linked once.
            foreach (var categoryPoco in pocos)
            {
                if (poco.Categories.All(x => x.Identifier != categoryPoco.Identifier))
                {
                    poco.Categories.Add(categoryPoco);
                }
            }
        }

        /// <summary>
        /// Makes the update's CVE set equal the reported names, reusing existing CVE rows by name
        /// or creating them. An empty or null list clears the set.
        /// </summary>
        private void ProcessCVEs(DaoPatchManagement daoPatchManagement,
                                 UpdatePoco poco, string[] cves)
        {
            if (daoPatchManagement == null)
            {
                throw new ArgumentNullException(nameof(daoPatchManagement));
            }
            if (poco == null)
            {
                throw new ArgumentNullException(nameof(poco));
            }

            NHibernate.NHibernateUtil.Initialize(poco.CommonVulnerabilitiesAndExposures);

            if (cves == null || cves.Length == 0)
            {
                poco.CommonVulnerabilitiesAndExposures.Clear();
                return;
            }
            
            // Names are cut to their first 255 characters before any comparison or save, so stored
            // and compared values match; for example, a 300-character name becomes its first 255
            // characters.
            cves = cves.Select(x => x.Substring(0, Math.Min(x.Length, 255))).ToArray();
            
            foreach (CommonVulnerabilityExposurePoco cvePoco in
                poco.CommonVulnerabilitiesAndExposures.ToArray())
            {
                if (!cves.Contains(cvePoco.Name))
                {
                    poco.CommonVulnerabilitiesAndExposures.Remove(cvePoco);
                }
            }

            foreach (string cve in cves)
            {
                if (poco.CommonVulnerabilitiesAndExposures.All(x => x.Name != cve))
                {
                    CommonVulnerabilityExposurePoco cvePoco = 
                        daoPatchManagement.GetCommonVulnerabilityExposure(cve);
                    if (cvePoco == null)
                    {
                        cvePoco = new CommonVulnerabilityExposurePoco { Name = cve };
                        daoPatchManagement.Save(cvePoco);
                    }
                    poco.CommonVulnerabilitiesAndExposures.Add(cvePoco);
                }
            }
        }

        /// <summary>
        /// Upserts the localized name and description for one identifier and culture; a new row
        /// stores only the two-letter language name.
        /// </summary>
        private void ProcessLocalization(DaoPatchManagement daoPatchManagement, 
                                         Guid identifier, System.Globalization.CultureInfo culture, 
                                         string name, string description)
        {
            WindowsUpdateLocalizationPoco localization = 
                daoPatchManagement.GetLocalization(identifier, culture);
            if (localization == null)
            {
                localization = new WindowsUpdateLocalizationPoco
                {
                    Identifier = identifier,
                    Culture = culture.TwoLetterISOLanguageName,
                    Description = description,
                    Name = name
                };
                daoPatchManagement.Save(localization);
            }
            else
            {
                localization.Name = name;
                localization.Description = description;
                daoPatchManagement.Update(localization);
            }
        }

        /// <summary>
        /// Fills the per-agent patch management info from the older Windows Update details, one
        /// agent per transaction in a single session. Progress is logged about every ten percent,
        /// and the number of successful commits is reported at the end. Requires Initialize to have
        /// set Instance.
        /// </summary>
        public static void UpdateAllPatchManagementAgentInformation()
        {
            DaoFactory daoFactory = new DaoFactory();
            DaoTransaction transaction = daoFactory.CreateDaoTransaction();
            transaction.OpenSession();
            transaction.Begin();
            DaoPatchManagement daoPatchManagement = daoFactory.Create<DaoPatchManagement>(transaction);

            // Which agents need migrating is decided by the DAO; null or empty skips straight to
            // closing the session.
            IList<AgentPoco> allAgents = daoPatchManagement.GetAllAgentsForMigration();
            if (allAgents != null && allAgents.Count > 0)
            {
                Logger.GetLogger(typeof(PatchManagementEngine)).Info(
                    $"Start migrating patch management info to new table for {allAgents.Count} agents.");
                int agentCount = 0;
                int committedCount = 0;
                int? currentProgress = null;
                foreach (AgentPoco agent in allAgents)
                {
                    transaction.Begin();
                    // Progress is logged only after rising at least ten points since the last log.
                    // For example, with 25 agents it is logged at 0, 3, 6 and 9 agents, which is
                    // 0%, 12%, 24% and 36%.
                    int newProgress = (int)Math.Round(agentCount * 100.0 / allAgents.Count);
                    if (currentProgress == null || newProgress >= (currentProgress + 10))
                    {
                        Logger.GetLogger(typeof(PatchManagementEngine)).Info(
                            $"Checking for migration to new table: {agentCount}/{allAgents.Count} agents ({newProgress}%)");
                        currentProgress = newProgress;
                    }
                    PatchManagementAgentInfoPoco patchInfo =
                        daoPatchManagement.GetAgentInformation(agent);
                    if (patchInfo == null)
                    {
                        // An agent with no info row gets a fresh one with an Idle search status.
                        patchInfo = new PatchManagementAgentInfoPoco();
                        patchInfo.Agent = agent;
                        patchInfo.SearchStatus = SearchStatus.Idle;
                    }
                    WindowsUpdateDetailsPoco windowsUpdateDetailsPoco =
                        daoPatchManagement.GetWindowsUpdateDetails(agent);
                    if (windowsUpdateDetailsPoco != null)
                    {
                        // The old search result is copied only when both the date and the success
                        // flag exist; otherwise the check status, error and counts are left unset.
                        if (windowsUpdateDetailsPoco.LastSearchDate != null &&
                            windowsUpdateDetailsPoco.LastSearchSucceeded != null)
                        {
                            patchInfo.LastUpdatesCheckDate = windowsUpdateDetailsPoco.LastSearchDate.Value;
                            patchInfo.LastUpdatesCheckStatus = windowsUpdateDetailsPoco.LastSearchSucceeded.Value ? UpdatesCheckStatus.Succeeded : UpdatesCheckStatus.Failed;
                            if (windowsUpdateDetailsPoco.LastSearchErrorMessageNumber != null)
                            {
                                patchInfo.LastUpdatesCheckError = new UpdateCheckError
                                {
                                    MessageNumber = windowsUpdateDetailsPoco.LastSearchErrorMessageNumber.Value,
                                    MessageParameters = windowsUpdateDetailsPoco.LastSearchErrorMessageParams
                                };
                            }

                            // Recomputes IsCheckingUpdates and, for a successful check, the
                            // available update counts for the copied data.
                            Instance.UpdatePatchManagementAgentInformation(
                                daoPatchManagement,
                                patchInfo);
                        }

                        // SingleOrDefault throws if the inventory holds more than one service with
                        // this technical name; no match, or an unparsable start mode, leaves the
                        // flag unchanged.
                        ServicePoco windowsUpdateService =
                            agent.Inventory.Services.SingleOrDefault(
                                x => x.TechnicalName == WINDOWS_UPDATE_SERVICE_NAME);
                        if (windowsUpdateService != null &&
                            Enum.TryParse(windowsUpdateService.StartMode, out ServiceStartMode serviceStartMode))
                        {
                            patchInfo.WindowsUpdateServiceDisabled =
                                serviceStartMode ==
                                ServiceStartMode.Disabled;
                        }
                    }

                    // SaveOrUpdate covers both a newly created info row and an existing one.
                    DaoUtils.SaveOrUpdate(transaction, patchInfo);
                    // A failed commit is not fatal; it only leaves that agent out of the migrated
                    // count.
                    committedCount += transaction.Commit() ? 1 : 0;
                    ++agentCount;
                }
                Logger.GetLogger(typeof(PatchManagementEngine)).Info(
                    $"Checking for migration to new table: {allAgents.Count}/{allAgents.Count} agents (100%)");
                Logger.GetLogger(typeof(PatchManagementEngine)).Info(
                    $"{committedCount}/{allAgents.Count} agents migrated");
            }

            transaction.CloseSession();
        }

        /// <summary>
        /// Records the agent's new search status and recomputes the derived info in the caller's
        /// transaction, which the caller must commit. Returns true only on a switch from a non-Idle
        /// status to Idle.
        /// </summary>
        public bool UpdatePatchManagementAgentInformation(
            DaoTransaction transaction,
            AgentPoco agent,
            SearchStatus searchStatus)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }
            bool searchFinished = false;

            DaoPatchManagement daoPatchManagement = 
                _daoFactory.Create<DaoPatchManagement>(transaction);

            PatchManagementAgentInfoPoco agentInfo =
                daoPatchManagement.GetAgentInformation(agent);
            if (agentInfo == null)
            {
                agentInfo = new PatchManagementAgentInfoPoco();
                agentInfo.Agent = agent;
            }

            // Example: a stored non-Idle status followed by Idle returns true; Idle followed by
            // Idle returns false.
            if (searchStatus == SearchStatus.Idle &&
                agentInfo.SearchStatus != SearchStatus.Idle)
            {
                searchFinished = true;
            }
            agentInfo.SearchStatus = searchStatus;
            UpdatePatchManagementAgentInformation(daoPatchManagement, agentInfo);
            // Only staged in the caller's transaction; nothing is saved until the caller commits.
            daoPatchManagement.SaveOrUpdate(agentInfo);

            // The refresh is sent only after the caller's commit succeeds.
            transaction.TransactionCommitted += () => NotifyPatchManagementSafely(agent);

            return searchFinished;
        }

        /// <summary>
        /// Recomputes derived fields in memory without saving; callers save the row afterwards.
        /// While a search runs, the stored AvailableUpdates is left as it was.
        /// </summary>
        public void UpdatePatchManagementAgentInformation(
            DaoPatchManagement daoPatchManagement,
            PatchManagementAgentInfoPoco agentInfo)
        {
            if (agentInfo.SearchStatus == SearchStatus.Idle)
            {
                agentInfo.IsCheckingUpdates = false;
                // Counts are only trusted after a successful check; any other last status clears
                // them to null.
                if (agentInfo.LastUpdatesCheckStatus == UpdatesCheckStatus.Succeeded)
                {
                    // Four counts are taken for the agent: software and driver updates, each split
                    // into recommended (Installation) and optional (OptionalInstallation)
                    // deployment actions.
                    int? softwareUpdatesRecommendedCount =
                        daoPatchManagement.CountUpdates(
                            agentInfo.Agent,
                            UpdateType.Software,
                            DeploymentAction.Installation);
                    int? softwareUpdatesOptionalCount =
                        daoPatchManagement.CountUpdates(
                            agentInfo.Agent,
                            UpdateType.Software,
                            DeploymentAction.OptionalInstallation);
                    int? driversUpdatesRecommendedCount =
                        daoPatchManagement.CountUpdates(
                            agentInfo.Agent,
                            UpdateType.Driver,
                            DeploymentAction.Installation);
                    int? driversUpdatesOptionalCount =
                        daoPatchManagement.CountUpdates(
                            agentInfo.Agent,
                            UpdateType.Driver,
                            DeploymentAction.OptionalInstallation);
                    agentInfo.AvailableUpdates = new AvailableUpdatesDetails
                    {
                        SoftwareRecommended = softwareUpdatesRecommendedCount,
                        SoftwareOptional = softwareUpdatesOptionalCount,
                        DriverRecommended = driversUpdatesRecommendedCount,
                        DriverOptional = driversUpdatesOptionalCount
                    };
                }
                else
                {
                    agentInfo.AvailableUpdates = null;
                }
            }
            else
            {
                agentInfo.IsCheckingUpdates = true;
            }
        }

        /// <summary>
        /// Records whether the Windows Update service is disabled, recomputes the derived info and
        /// saves the row in the caller's transaction. Any start mode other than Disabled clears the
        /// flag.
        /// </summary>
        public void UpdatePatchManagementAgentInformation(DaoTransaction transaction, 
                                                          AgentPoco agent,
                                                          ServiceStartMode serviceStartMode)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            DaoPatchManagement daoPatchManagement = 
                _daoFactory.Create<DaoPatchManagement>(transaction);

            PatchManagementAgentInfoPoco agentInfo =
                daoPatchManagement.GetAgentInformation(agent);
            if (agentInfo == null)
            {
                agentInfo = new PatchManagementAgentInfoPoco();
                agentInfo.Agent = agent;
            }
            agentInfo.WindowsUpdateServiceDisabled =
                serviceStartMode == 
                ServiceStartMode.Disabled;
            UpdatePatchManagementAgentInformation(daoPatchManagement, agentInfo);
            daoPatchManagement.SaveOrUpdate(agentInfo);

            // The refresh is sent only once the caller's transaction commits.
            transaction.TransactionCommitted += () => NotifyPatchManagementSafely(agent);
        }
    }
}
