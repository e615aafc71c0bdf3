/*
 * Handles profile-management commands. Do checks the command's type and sends an
 * export-configuration or export-inventory command to a private export method, and returns a
 * ModelError for a null or any other command. Each export method gets the adapters loaded for
 * AgentService, plus the common adapter, keeps those that implement the wanted interface, and
 * merges every command they return into one model. An adapter that returns null is noted in the
 * model's Message and the export goes on; each adapter call is timed and logged. The factory and
 * executor are set at construction and used by every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Miletia.Adapter.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.ProfilManagement
{
    [Guid("19296533-9EFF-4A34-AE83-896F842A22F0")]
    [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows, PlatformID.Unix)]
    public class ProfilManagementAdapter:IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        private readonly ILogger _logger;
        private readonly IAdapterFactory _adapterFactory;
        public IExecutor AgentService { get; }

        /// <summary>
        /// Uses the shared factory instance; the internal constructor below lets another factory be
        /// passed in.
        /// </summary>
        public ProfilManagementAdapter(IExecutor agentService) : this(agentService, AdapterFactory.GetInstance())
        {
        }

        internal ProfilManagementAdapter(IExecutor agentService, IAdapterFactory adapterFactory)
        {
            _logger = Logger.GetLogger(this);
            AgentService = agentService;
            _adapterFactory = adapterFactory;
        }

        public bool IsAvailable()
        {
            // Reports available without any check, so the host may pick this adapter on every
            // listed platform.
            return true;
        }

        #region Execute

        /// <summary>
        ///     Runs a command
        /// </summary>
        /// <param name="command">the command to run</param>
        /// <returns>The resulting model</returns>
        public IModel Do(ICommand<IModelCommand> command)
        {
            if (command == null)
            {
                IModel error = new ModelError { MessageNumber = 12587010, Message = "The command passed in parameters is null" };
                _logger.Error(error.Message);
                return error;
            }

            // The checks use `is`, so subclasses of these command types match too; configuration
            // is tested first.
            if (command is ExportConfigurationCommand)
                return ExportConfig();

            if (command is ExportInventoryCommand)
                return ExportInventory();

            {
                IModel error = new ModelError { MessageNumber = 12587009, Message = "The command passed in parameters is not supported by ProfilManagementAdapter" };
                _logger.Error(error.Message);
                return error;
            }
        }

        /// <summary>
        /// Executes adapters inventory and returns inventory model
        /// </summary>
        private IModel ExportInventory()
        {
            // Gets adapters
            var adapters = GetAdapters<IAdapterInventory>();

            // With no matching adapters, a ModelWarning is returned instead of an empty export
            // model, so callers get a different model type.
            if (adapters.Count == 0)
            {
                IModel error = new ModelWarning { Message = "No adapter found for exporting inventory." };
                _logger.Warn(error.Message);
                return error;
            }

            var model = new ExportInventoryModel();
            var messageBuilder = new StringBuilder();

            foreach (var adapter in adapters)
            {
                var typeName = adapter.GetType().Name;
                // The stopwatch starts before the try so that the finally block logs the duration
                // even if GetInventory throws. With no catch, the exception still leaves the
                // method and skips the remaining adapters.
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    _logger.Debug("Get inventory from " + typeName);
                    var inventoryCommands = adapter.GetInventory();
                    // Only null counts as a failure; an empty collection adds no commands and no
                    // message.
                    if (inventoryCommands == null)
                    {
                        var errorMessage = "Error while getting inventory from " + typeName;
                        _logger.Warn(errorMessage);
                        messageBuilder.AppendLine(errorMessage);
                    }
                    else
                    {
                        foreach (var inventoryCommand in inventoryCommands)
                        {
                            model.Commands.Add(inventoryCommand);
                        }
                    }
                }
                finally
                {
                    stopwatch.Stop();
                    // ElapsedMilliseconds is a whole number, so the custom format prints, for
                    // example, 42 as "42 ms" with no decimals.
                    _logger.Info($"Get inventory from {typeName} took {stopwatch.ElapsedMilliseconds:##.### 'ms'}");
                }
            }

            // Message is set only when at least one adapter returned null; each failure is on its
            // own line.
            if (messageBuilder.Length <= 0) return model;

            model.Message = messageBuilder.ToString();
            return model;
        }

        /// <summary>
        /// Works the same way as ExportInventory, but over IAdapterConfiguration and
        /// GetConfiguration.
        /// </summary>
        private IModel ExportConfig()
        {
            // Gets adapters
            var adapters = GetAdapters<IAdapterConfiguration>();

            if (adapters.Count == 0)
            {
                IModel error = new ModelWarning { Message = "No adapter found for exporting configuration." };
                _logger.Warn(error.Message);
                return error;
            }

            var model = new ExportConfigurationModel();
            var messageBuilder = new StringBuilder();

            foreach (var adapter in adapters)
            {
                var typeName = adapter.GetType().Name;
                Stopwatch stopwatch = Stopwatch.StartNew();
                try
                {
                    _logger.Debug("Get configuration from " + typeName);
                    var configurationCommands = adapter.GetConfiguration();
                    if (configurationCommands == null)
                    {
                        var errorMessage = "Error while getting configuration from " + typeName;
                        _logger.Warn(errorMessage);
                        messageBuilder.AppendLine(errorMessage);
                    }
                    else
                    {
                        foreach (var configurationCommand in configurationCommands)
                        {
                            model.Commands.Add(configurationCommand);
                        }
                    }
                }
                finally
                {
                    stopwatch.Stop();
                    _logger.Info($"Get configuration from {typeName} took {stopwatch.ElapsedMilliseconds:##.### 'ms'}");
                }
            }

            if (messageBuilder.Length <= 0) return model;

            model.Message = messageBuilder.ToString();
            return model;
        }

        #endregion

        #region helpers

        /// <summary>
        /// Builds the list the export methods loop over: loaded adapters first, then the common
        /// adapter if it implements T.
        /// </summary>
        private IList<T> GetAdapters<T>() where T : IAdapter
        {
            var dictionary = _adapterFactory.GetLoadedAdapters(AgentService);
            // If the factory returns no dictionary, the result is an empty list rather than null,
            // so callers can test Count safely.
            var adaptersList = dictionary?.Values.Where(x => x is T).Cast<T>().ToList() ?? new List<T>();

            var specificAdapters = adaptersList;

            var adapterCommon = _adapterFactory.GetAdapterCommon(AgentService);
            // The common adapter is added last, so its commands come after those of the loaded
            // adapters in the exported model.
            if (adapterCommon is T)
            {
                var typedCommon = (T) adapterCommon;
                specificAdapters.Add(typedCommon);
                
            }
            
            return specificAdapters;
        }

        #endregion
    }
}
