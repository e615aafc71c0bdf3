using System;
using System.Collections.Generic;
using Miletia.Adapter.Common;
using Miletia.Adapter.Windows.DeviceSecurity;
using Miletia.Adapter.Windows.ProfilManagement;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ProfilManagement;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Models;
using Miletia.Common.Models.ProfilManagement;
using Xunit;

namespace Miletia.Adapters.Windows.Tests
{
    public class ProfilManagementAdapterTests
    {
        /// <summary>
        /// A configuration adapter that answers with the given commands (null for a failure).
        /// </summary>
        private class ConfigurationAdapter : IAdapterConfiguration
        {
            private readonly IList<ICommand<IModelCommand>> commands;

            public ConfigurationAdapter(IList<ICommand<IModelCommand>> commands)
            {
                this.commands = commands;
            }

            public IExecutor AgentService => null;

            public bool IsAvailable() => true;

            public IModel Do(ICommand<IModelCommand> command) => null;

            public IList<ICommand<IModelCommand>> GetConfiguration() => commands;
        }

        private class Factory : IAdapterFactory
        {
            public readonly Dictionary<Guid, IAdapter> Adapters = new Dictionary<Guid, IAdapter>();

            public IAdapterCommon GetAdapterCommon(IExecutor executor) => null;

            public IDictionary<Guid, IAdapter> GetLoadedAdapters(IExecutor agentService) => Adapters;
        }

        [Fact]
        public void ExportConfigurationCollectsTheCommandsOfEveryConfigurationAdapter()
        {
            var factory = new Factory();
            ICommand<IModelCommand> screenSaver = new ConfigurationScreenSaverCommand();
            factory.Adapters[Guid.NewGuid()] = new ConfigurationAdapter(new List<ICommand<IModelCommand>> { screenSaver });
            factory.Adapters[Guid.NewGuid()] = new ConfigurationAdapter(null);
            factory.Adapters[Guid.NewGuid()] = new DeviceSecurityAdapter(null);

            var result = new ProfilManagementAdapter(null, factory).Do(new ExportConfigurationCommand());

            var model = Assert.IsType<ExportConfigurationModel>(result);
            Assert.Same(screenSaver, Assert.Single(model.Commands));
            Assert.Contains("Error while getting configuration from ConfigurationAdapter", model.Message);
        }

        [Fact]
        public void ExportConfigurationWithoutConfigurationAdapterWarns()
        {
            var result = new ProfilManagementAdapter(null, new Factory()).Do(new ExportConfigurationCommand());

            Assert.IsType<ModelWarning>(result);
        }
    }
}
