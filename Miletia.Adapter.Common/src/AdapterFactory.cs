/*
 * Builds and caches the adapters and services that the agent uses, found by reflection among the
 * adapter types that CoreFactory reports (AdapterCommon is left out of that list). It is a lazily
 * created singleton, and it memoizes each result in a field: the type list, the loaded adapters
 * keyed by type GUID, the install screen, the utils adapter, the write filter and the web command
 * names. The type list feeds the install screen, utils and loaded-adapter lookups. The
 * write-filter lookups read the loaded adapters, so GetLoadedAdapters has to run before them or
 * they find nothing. DisposeFactory empties most caches and drops the singleton so that the next
 * GetInstance starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Miletia.Adapter.Common.Adapters;
using Miletia.Agent.Core.Configuration;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Ftp;
using Miletia.Common.InstallScreen;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Imaging;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Notification;
using Miletia.Common.Serialization;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Common
{
    /// <summary>
    /// Factory for Adapter-Common's adapters.
    /// </summary>
    public class AdapterFactory : IAdapterFactory
    {
        /// <summary>
        /// Modules commands list
        /// </summary>
        private readonly List<string> webCommands = new List<string>();


        /// <summary>
        /// List all adapter Type active
        /// </summary>
        private readonly List<Type> adaptersTypes = new List<Type>();



        /// <summary>
        /// Dictionnary of element as Guid and adapter type, value is null if available
        /// </summary>
        private readonly IDictionary<Guid, IAdapter> loadedAdapters = new Dictionary<Guid, IAdapter>();

        /// <summary>
        /// Adapter Common
        /// </summary>
        private AdapterCommon adapterCommon = null;

        /// <summary>
        /// Adapter Write Filter
        /// </summary>
        static private IAdapterWriteFilter adapterWriteFilter = null;

        /// <summary>
        /// Install Screen
        /// </summary>
        private IInstallScreen installScreen = null;

        /// <summary>
        /// Adapter Utils
        /// </summary>
        private IAdapterUtils adapterUtils = null;

        /// <summary>
        /// Instance static of the factory
        /// </summary>
        static private AdapterFactory instance = null;

        /// <summary>
        /// Get an instance of AdapterFactory
        /// </summary>
        /// <returns>The instance.</returns>
        public static AdapterFactory GetInstance()
        {
            // The instance is created on the first call and reused afterwards, until
            // DisposeFactory sets it back to null.
            if (instance == null)
            {
                instance = new AdapterFactory();
            }

            return instance;
        }

        /// <summary>
        /// Get adapter common using service
        /// </summary>
        /// <param name="executor">Agent service</param>
        /// <returns>IAdapterCommon</returns>
        public IAdapterCommon GetAdapterCommon(IExecutor executor)
        {
            // Only the executor from the first call is used; later calls get the cached
            // AdapterCommon even if they pass a different executor.
            if (adapterCommon == null)
            {
                adapterCommon = new AdapterCommon(executor);
            }
            return adapterCommon;
        }

        /// <summary>
        /// Get install screen
        /// </summary>
        /// <param name="executor">Agent Service</param>
        /// <returns>IInstallScreen</returns>
        public IInstallScreen GetInstallScreen(IExecutor executor)
        {
            Logger.GetLogger(this).Info("GetInstallScreen");
            // The first type in GetAdaptersTypes order that implements IInstallScreen wins.
            // Activator needs a public constructor that accepts the executor, and any failure here
            // is not caught.
            if (installScreen == null)
            {
                foreach (var type in GetAdaptersTypes())
                {
                    if (type.GetInterface(typeof(IInstallScreen).FullName) != null)
                    {
                        installScreen = (IInstallScreen)Activator.CreateInstance(type, executor);
                        break;
                    }
                }
            }

            // When no type matches, the field stays null, so every later call scans the types
            // again and returns null.
            if (installScreen == null)
            {
                Logger.GetLogger(this).Warn("Impossible to load the InstallScreen Adapter");
            }

            return installScreen;
        }

        /// <summary>
        /// Get List of Adapter Write Filter
        /// </summary>
        /// <param name="executor"></param>
        /// <returns></returns>
        public List<IAdapterWriteFilter> GetAdapterWriteFilters(IExecutor executor)
        {
            // Only adapters already held in loadedAdapters are considered, and for each match a
            // fresh instance is built with the executor rather than reusing the loaded one. If
            // GetLoadedAdapters has not run yet, the list comes back empty.
            var adapterWriteFilters = new List<IAdapterWriteFilter>();
            foreach (var adapterLoad in this.loadedAdapters)
            {
                var type = adapterLoad.Value.GetType();
                if (type.GetInterface(typeof(IAdapterWriteFilter).FullName) != null)
                {
                    var item = (IAdapterWriteFilter)Activator.CreateInstance(type, executor);
                    adapterWriteFilters.Add(item);
                }
            }
            // An empty result is only logged, not thrown, so callers must handle an empty list.
            if (adapterWriteFilters.Count == 0)
            {
                Logger.GetLogger(this).Warn("Impossible to load the Writefilter adapters");
            }

            return adapterWriteFilters;
        }

        /// <summary>
        /// Get the current used Write filter
        /// Load WF state files and find the most appropriate one
        /// </summary>
        /// <param name="executor">Agent Service</param>
        /// <returns></returns>
        public IAdapterWriteFilter GetCurrentWriteFilter(IExecutor executor)
        {
            Logger.GetLogger(this).Info("Get current WriteFilter");
            IAdapterWriteFilter adapterWriteFilterResult;
            // This cache is a static field, so it is shared by every factory instance, and
            // DisposeFactory does not reset it.
            if (adapterWriteFilter == null)
            {
                Logger.GetLogger(this).Debug("1st call to GetCurrentWriteFilter, initialize the data");
                var adapterWriteFiltersAvailable = new Dictionary<IAdapterWriteFilter, WriteFilterModel>();
                var adapterWriteFilters = GetAdapterWriteFilters(executor);
                Logger.GetLogger(this).Debug("Found {0} WriteFilters", adapterWriteFilters.Count);
                //Find all WF used
                foreach (var adapter in adapterWriteFilters)
                {
                    var modelWf = adapter.GetWriteFilterInfo();
                    // Adapters whose info is not a WriteFilterModel are skipped. Each adapter is
                    // added at most once, whether its current-state flag or its next-state flag is
                    // set.
                    if (modelWf is WriteFilterModel)
                    {
                        Logger.GetLogger(this).Debug("Write filter => {0}",(modelWf as WriteFilterModel).Type);
                        if (((WriteFilterModel) modelWf).CurrentState) //Current WF
                        {
                            adapterWriteFiltersAvailable.Add(adapter, modelWf as WriteFilterModel);
                        }
                        else if (((WriteFilterModel) modelWf).NextState) // Next WF
                        {
                            adapterWriteFiltersAvailable.Add(adapter, modelWf as WriteFilterModel);
                        }
                    }
                }
                //Get the most appropriate
                adapterWriteFilterResult = GetPriorityAdapterWriteFilter(adapterWriteFiltersAvailable);
                // If no candidate was chosen, null is stored, so the next call runs the whole
                // search again.
                adapterWriteFilter = adapterWriteFilterResult;
            }
            else
            {
                adapterWriteFilterResult = adapterWriteFilter;
            }

            Logger.GetLogger(this).Debug("adapterWriteFilter == null  => {0}", adapterWriteFilter == null);

            return adapterWriteFilterResult;
        }

        /// <summary>
        /// Choose the most appropriate writefilter to use according to the priority
        /// </summary>
        /// <param name="adapterWriteFiltersAvailable">List of adapter write filters to check</param>
        /// <returns></returns>
        private IAdapterWriteFilter GetPriorityAdapterWriteFilter(
            Dictionary<IAdapterWriteFilter, WriteFilterModel> adapterWriteFiltersAvailable)
        {
            Logger.GetLogger(this).Info("Get the most priority write filter");
            IAdapterWriteFilter adapterWriteFilterResult = null;
            // Zero is the baseline, so a filter must have a priority of 1 or more to be picked. If
            // every candidate has 0 or less, the result is null.
            var priority = 0;
            Logger.GetLogger(this).Debug("Found {0} WriteFilters", adapterWriteFiltersAvailable.Count);
            foreach (var adapter in adapterWriteFiltersAvailable)
            {
                var priorityAdapter = adapter.Value.Priority;
                // The comparison is strict, so a tie keeps the earlier entry. For priorities 2, 5,
                // 5 the first filter with 5 is returned.
                if (priorityAdapter > priority)
                {
                    priority = priorityAdapter;
                    adapterWriteFilterResult = adapter.Key;
                }
            }
            return adapterWriteFilterResult;
        }

        /// <summary>
        /// Get Adapter Utils
        /// </summary>
        /// <param name="executor">The executor.</param>
        /// <returns>IAdapterUtils</returns>
        public IAdapterUtils GetUtils(IExecutor executor)
        {
            if (this.adapterUtils == null)
            {
                // When no types are cached yet, GetAdaptersTypes fills the adaptersTypes list that
                // the loop below reads.
                if(adaptersTypes == null || adaptersTypes.Count == 0)
                {
                    GetAdaptersTypes();
                }
                foreach (var type in this.adaptersTypes)
                {
                    // The first type implementing IAdapterUtils wins, and it is built with the
                    // executor argument.
                    if (type.GetInterface(typeof(IAdapterUtils).FullName) != null)
                    {
                        this.adapterUtils = (IAdapterUtils)Activator.CreateInstance(type, executor);
                        break;
                    }
                }
            }

            if (this.adapterUtils == null)
            {
                Logger.GetLogger(this).Warn("Impossible to load the Utils adapter");
                // Unlike the other getters, this one throws when nothing matches, so callers
                // cannot get a null utils adapter.
                throw new DllNotFoundException("Impossible to load the Utils adapter, check your Miletia.config.xml");
            }

            return this.adapterUtils;
        }

        /// <summary>
        /// Get concret Adapters types
        /// </summary>
        /// <returns>List<Type></returns>
        public List<Type> GetAdaptersTypes()
        {
            Logger.GetLogger(this).Debug("Get Adapters Types available");
            // The list is filled only while it is empty, so the types are read from CoreFactory
            // once per factory lifetime.
            if (this.adaptersTypes.Count == 0)
            {
                foreach (var type in CoreFactory.GetAdaptersTypes().Values)
                {
                    // AdapterCommon is excluded here because it is built separately by
                    // GetAdapterCommon.
                    if (type != typeof(AdapterCommon))
                    {
                        this.adaptersTypes.Add(type);
                    }
                }
            }

            if (this.adaptersTypes.Count == 0)
            {
                Logger.GetLogger(this).Warn("No adapter found");
            }
            else
            {
                Logger.GetLogger(this).Debug("Factory loads {0} adapters", this.adaptersTypes.Count);
            }

            return this.adaptersTypes;
        }

        /// <summary>
        /// Return loaded adapters 
        /// </summary>
        /// <param name="agentService">A ref to the agent service</param>
        /// <returns>List<IAdapter></returns>
        public IDictionary<Guid, IAdapter> GetLoadedAdapters(IExecutor agentService)
        {
            Logger.GetLogger(this).Debug("Begin GetLoadedAdapters");
            // Loading happens only while the dictionary is empty. If no adapter is available at
            // all, each call tries again.
            if (this.loadedAdapters.Count == 0)
            {
                foreach (var type in this.GetAdaptersTypes())
                {
                    Logger.GetLogger(this).Debug("Load adapter : {0}", type.FullName);
                    IAdapter adapter;
                    // Entries are keyed by type.GUID, so separate types that share a GUID compete
                    // for the same slot.
                    if (!this.loadedAdapters.ContainsKey(type.GUID))
                    {
                        adapter = CreateAdapterInstance(type, agentService);
                        // Adapters that fail to construct or report themselves unavailable are not
                        // stored, which leaves the slot free for a later type with the same GUID.
                        if (adapter != null && adapter.IsAvailable())
                        {
                            this.loadedAdapters.Add(type.GUID, adapter);
                        }
                    }
                    else
                    {
                        // Keep the most appropriate adapter for the platform
                        if (CompatiblePlatforms.GetMostAppropriateAdapter(this.loadedAdapters[type.GUID].GetType(), type) == type)
                        {
                            // A replacement is built only when CompatiblePlatforms prefers the new
                            // type over the stored one. If that new instance is unavailable, the
                            // existing adapter stays.
                            adapter = CreateAdapterInstance(type, agentService);
                            if (adapter != null && adapter.IsAvailable())
                            {
                                this.loadedAdapters[type.GUID] = adapter;
                            }
                        }
                    }
                }
            }

            Logger.GetLogger(this).Debug("End GetLoadedAdapters");
            return this.loadedAdapters;
        }

        /// <summary>
        /// Create instance of adapter
        /// </summary>
        /// <param name="type">Type of adapter to instanciate</param>
        /// <param name="agentService">The executor</param>
        /// <returns>IAdapter</returns>
        private IAdapter CreateAdapterInstance(Type type, IExecutor agentService)
        {
            IAdapter adapter = null;
            if (type != null)
            {
                try
                {
                    // Types that have a constructor taking IExecutor get the agent service. All
                    // other types are created through their parameterless constructor.
                    if (type.GetConstructor(new[] { typeof(IExecutor) }) != null) // Adapter need an executor
                    {
                        adapter = (IAdapter)Activator.CreateInstance(type, agentService);
                    }
                    else
                    {
                        adapter = (IAdapter)Activator.CreateInstance(type);
                    }
                }
                catch (Exception ex)
                {
                    // Construction errors are logged and swallowed, so the caller sees null
                    // instead of an exception.
                    Logger.GetLogger(this).Warn("The adapter " + type.FullName + " couldn't be loaded", ex);
                }
            }

            if (adapter != null)
            {
                Logger.GetLogger(this).Debug("A new instance of adapter {0} was successful created", type.FullName);
            }

            return adapter;
        }

        /// <summary>
        /// Get web module commands names
        /// </summary>
        /// <returns>Get string list of modules</returns>
        public List<string> GetWebModules()
        {
            // The list holds the assembly-qualified names of every command type from CoreFactory
            // and is built once while it is empty.
            if (this.webCommands.Count == 0)
            {
                foreach (var type in CoreFactory.GetCommandsTypes().Values)
                {
                    this.webCommands.Add(type.AssemblyQualifiedName);
                }
            }

            return this.webCommands;
        }

        /// <summary>
        /// Remove static instance from the factory
        /// </summary>
        public void DisposeFactory()
        {
            // This reset leaves adapterUtils and the static write filter cache untouched, so those
            // keep their earlier instances after a dispose.
            this.adapterCommon = null;
            this.adaptersTypes.Clear();
            this.installScreen = null;
            this.loadedAdapters.Clear();
            this.webCommands.Clear();
            instance = null;
        }
    }
}
