/*
 * Keeps each agent's links to global application records in line with the apps that agent reports
 * as installed, as one process-wide instance. Inventory data comes in through
 * RegisterNewAgentApplication and is applied by CommitChanges. A startup scan,
 * CheckAndInitializeGlobalApplication, reads agents in batches and queues their apps in a second
 * dictionary. Both paths drain their dictionary with TryRemove and pass each list to
 * ProcessAgentDataToGlobalInventory, which a one-slot semaphore serialises so only one agent is
 * rewritten at a time. Inventory data takes precedence: registering an agent drops its pending
 * scan entry, and the scan skips agents with inventory data pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Inventory;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Web.Manager
{
    public sealed class GlobalApplicationDaoHelper
    {
        private static GlobalApplicationDaoHelper _globalApplicationsInstance;
        private readonly ILogger _logger;
        private readonly DaoFactory _daoFactory;
        private readonly SemaphoreSlim _globalApplicationUpdateQueue = new SemaphoreSlim(1, 1);
        
        private readonly int _initialCheckPaging = 10;

        /// <summary>
        /// Holds the latest inventory-reported apps per agent until CommitChanges applies them.
        /// </summary>
        private readonly
            ConcurrentDictionary<int /* agent id */, List<ApplicationData>> _appFromInventoriesPerAgent =
                new ConcurrentDictionary<int /* agent id */, List<ApplicationData>>();

        private readonly
            ConcurrentDictionary<int /* agent id */, List<ApplicationData>> _appFromInitialCheckPerAgent =
                new ConcurrentDictionary<int /* agent id */, List<ApplicationData>>();

        private GlobalApplicationDaoHelper()
        {
            _logger = Logger.GetLogger(this);
            _daoFactory = new DaoFactory();
        }

        /// <summary>
        /// EnsureInitialized may run the factory on several threads at first use, but only one
        /// instance is stored and returned to all of them.
        /// </summary>
        public static GlobalApplicationDaoHelper Instance =>
            LazyInitializer.EnsureInitialized(ref _globalApplicationsInstance, () => new GlobalApplicationDaoHelper());
        
        /// <summary>
        /// Raised with each newly created global record before it is saved. Handlers receive that
        /// same object, and their return value is ignored.
        /// </summary>
        public static event Func<ApplicationGlobalPoco, ApplicationGlobalPoco> NewGlobalApplicationAdded;

        /// <summary>
        /// Reads agents in batches of _initialCheckPaging and links each one's apps to global
        /// records. It runs until a short batch comes back. Any exception ends the whole scan and
        /// is only logged.
        /// </summary>
        public void CheckAndInitializeGlobalApplication()
        {
            var stop = false;

            try
            {
                while (!stop)
                {
                    using (DaoContext context = DaoContext.Create())
                    {
                        // With read-only set, Dispose only closes the session and never commits
                        // this reading batch.
                        context.Transaction.IsReadOnly = true;

                        DaoInventoryMulti inventoryMultiDao = context.Create<DaoInventoryMulti>();
                        
                        var agentsToCheck =
                            inventoryMultiDao.GetAllExistingApplicationsNotProcessed(_initialCheckPaging);

                        var allApplications = inventoryMultiDao.GetAllApplications();

                        // Agents with inventory data pending are skipped, because CommitChanges
                        // applies that list instead.
                        foreach (var agent in agentsToCheck.Where(x => !_appFromInventoriesPerAgent.ContainsKey(x.Id)))
                        {
                            _appFromInitialCheckPerAgent[agent.Id] = agent.Apps
                                .Select(app => new ApplicationData {
                                    Name = app.Name,
                                    Version = app.Version,
                                    Publisher = app.Publisher
                                }).ToList();
                        }

                        // A short batch ends the loop. With paging 10, a batch of 7 stops it,
                        // while a full batch of 10 leads to another read that stops once fewer
                        // come back.
                        stop = agentsToCheck.Count < _initialCheckPaging;
                    }
                    
                    // Processing runs after the read context is disposed, and each agent gets its
                    // own transaction. TryRemove ensures that an entry already removed by
                    // RegisterNewAgentApplication is not processed.
                    foreach (var agentId in _appFromInitialCheckPerAgent.Keys.ToList())
                    {
                        if (_appFromInitialCheckPerAgent.TryRemove(agentId, out List<ApplicationData> agentApps))
                        {
                            ProcessAgentDataToGlobalInventory(agentId, agentApps);
                        }
                    }

                    Task.Delay(500).Wait();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while checking and initializing global application", e);
            }
        }

        internal void RegisterNewAgentApplication(int agentId, IList<ApplicationInstalledPoco> agentApps)
        {
            // Dropping the scan entry makes the inventory list the one that is applied. A later
            // registration for the same agent replaces the pending list.
            _appFromInitialCheckPerAgent.TryRemove(agentId, out _);
            
            _appFromInventoriesPerAgent[agentId] = agentApps
                .Select(a => new ApplicationData()
                {
                    Name = a.Name,
                    Version = a.Version,
                    Publisher = a.Publisher
                })
                .ToList();
        }
        
        public void CommitChanges(int agentId)
        {
            // The TryRemove below still guards against another thread taking the entry after this
            // check, so only one caller processes a given list.
            if (!_appFromInventoriesPerAgent.ContainsKey(agentId))
            {
                return;
            }

            if (!_appFromInventoriesPerAgent.TryRemove(
                agentId,
                out var appsPerAgent))
            {
                return;
            }

            _logger.Info($"Update global application for agent {agentId}");
            ProcessAgentDataToGlobalInventory(agentId, appsPerAgent);
        }

        /// <summary>
        /// Matches on trimmed name, publisher and version, ignoring case; for example, " Foo
        /// "/"ACME"/"1.0" matches "foo"/"acme"/"1.0". A null field matches only null, and a null
        /// object behaves as all-null fields.
        /// </summary>
        private static readonly Func<ApplicationGlobalPoco, ApplicationData, bool> _globalAppComparor =
            (appGlobal, appData) =>
                string.Equals(
                    appGlobal?.Name?.Trim(),
                    appData?.Name?.Trim(),
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    appGlobal?.Publisher?.Trim(),
                    appData?.Publisher?.Trim(),
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    appGlobal?.Version?.Trim(),
                    appData?.Version?.Trim(),
                    StringComparison.OrdinalIgnoreCase);

        private sealed class ApplicationData
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Publisher { get; set; }
        }
        
        private void ProcessAgentDataToGlobalInventory(int agentId, List<ApplicationData> appsPerAgent)
        {
            // Waiting outside the try keeps the finally from releasing a slot that was never
            // taken.
            _globalApplicationUpdateQueue.Wait();

            DaoTransaction session = null;

            try
            {
                session = _daoFactory.CreateDaoTransaction();
                session.Begin(false);
                // Each agent gets its own writable transaction, so agents are committed one by
                // one.
                session.IsReadOnly = false;

                var agent = session.Session.Get<AgentGroupViewPoco>(agentId);

                // An unknown agent throws, so the catch below logs it and nothing is committed.
                if (agent == null)
                {
                    throw new NHibernate.ObjectNotFoundException(agentId, typeof(AgentGroupViewPoco));
                }

                DaoInventoryMulti inventoryMultiDao = _daoFactory.CreateDaoInventoryMulti(session);

                foreach (ApplicationData applicationLinkToCheck in appsPerAgent)
                {
                    // An existing link on the agent is preferred, and only then is the global
                    // catalogue searched. A record created earlier in this loop is already in
                    // agent.Apps, so a reported duplicate is not created twice.
                    var globalApp = agent.Apps.FirstOrDefault(existingApp =>
                        _globalAppComparor(existingApp, applicationLinkToCheck))
                        ?? inventoryMultiDao.GetFromData(
                            applicationLinkToCheck.Name,
                            applicationLinkToCheck.Version,
                            applicationLinkToCheck.Publisher);

                    if (globalApp == null)
                    {
                        // app don't exist in global level

                        ApplicationGlobalPoco applicationGlobalPoco = new ApplicationGlobalPoco
                        {
                            Name = applicationLinkToCheck.Name,
                            Version = applicationLinkToCheck.Version,
                            Publisher = applicationLinkToCheck.Publisher,
                        };

                        _logger.Debug(
                            $"new app DETECTED {applicationGlobalPoco.Name} {applicationGlobalPoco.Version} {applicationGlobalPoco.Publisher} {applicationGlobalPoco.Id}");

                        NewGlobalApplicationAdded?.Invoke(applicationGlobalPoco);
                        agent.Apps.Add(applicationGlobalPoco);
                        DaoUtils.Save(session, agent);
                    }

                    // Only a record found through GetFromData can reach this branch unlinked,
                    // because a match from agent.Apps is already linked.
                    if (globalApp != null && !agent.Apps.Any(appAgent => _globalAppComparor(appAgent, applicationLinkToCheck)))
                    {
                        agent.Apps.Add(globalApp);
                        DaoUtils.Update(session, agent);
                    }
                }

                // Links missing from the reported list are removed, and ToList copies them first
                // so removal does not change the sequence being enumerated. For example, with A
                // and B linked and B and C reported, where C is unknown: C is created and linked,
                // B is kept and A is unlinked.
                foreach (var agentApp in agent.Apps.Where(agentApp => 
                    !appsPerAgent.Any(x => _globalAppComparor(agentApp, x))).ToList())
                {
                    _logger.Debug(
                        $"remove app LINK {agentApp.Name} {agentApp.Version} {agentApp.Publisher} {agentApp.Id}");

                    agent.Apps.Remove(agentApp);
                }

                DaoUtils.Update(session, agent);

                session.Commit(_logger);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the scan loop and other callers go on with
                // the next agent.
                _logger.Error($"Error during update global application for agent {agentId}", e);
            }
            finally
            {
                // The slot is released and the session closed whether the update committed or
                // failed.
                _globalApplicationUpdateQueue.Release();
                session?.CloseSession();
            }
        }
    }
}
