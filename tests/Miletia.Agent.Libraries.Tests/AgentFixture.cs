using System;
using System.IO;
using System.Runtime.InteropServices;
using Miletia.Adapter.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Utils;
using Miletia.Engine.Pulse;
using Xunit;

namespace Miletia.Agent.Libraries.Tests
{
    /// <summary>
    /// An agent folder as the agent reads it: Miletia.config (appSettings) and Miletia.config.xml
    /// (assemblies and adapters) in the working directory, and its local download folder.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public AgentFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "miletia-agent-" + Guid.NewGuid().ToString("N"));
            this.LocalFolder = Path.Combine(this.Folder, "Repository") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(this.LocalFolder);

            File.WriteAllText(Path.Combine(this.Folder, "Miletia.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"Communication.Url\" value=\"https://manager.invalid/\" />" +
                "<add key=\"Miletia.Is.Enrolled\" value=\"false\" />" +
                "<add key=\"Miletia.Image.Version\" value=\"1.0\" />" +
                "<add key=\"Miletia.Pulse.Enabled\" value=\"false\" />" +
                "<add key=\"Miletia.Path.LocalFolder\" value=\"" + this.LocalFolder + "\" />" +
                "</appSettings></configuration>");

            File.WriteAllText(Path.Combine(this.Folder, "Miletia.config.xml"),
                "<miletia><assemblies>" +
                "<assembly name=\"Miletia.Adapter.Common\" file=\"" + typeof(AdapterCommon).Assembly.Location + "\" />" +
                "<assembly name=\"Miletia.Agent.Libraries.Tests\" file=\"" + typeof(EchoAdapter).Assembly.Location + "\" />" +
                "</assemblies><adapters>" +
                "<adapter assembly=\"Miletia.Adapter.Common\" type=\"Miletia.Adapter.Common.AdapterCommon\" />" +
                "<adapter assembly=\"Miletia.Agent.Libraries.Tests\" type=\"Miletia.Agent.Libraries.Tests.EchoAdapter\" />" +
                "<adapter assembly=\"Miletia.Agent.Libraries.Tests\" type=\"Miletia.Agent.Libraries.Tests.XboxOnlyAdapter\" />" +
                "</adapters></miletia>");

            Environment.CurrentDirectory = this.Folder;
            this.Executor = new TestExecutor(AgentConfiguration.LoadConfiguration());
        }

        public string Folder { get; }

        public string LocalFolder { get; }

        public TestExecutor Executor { get; }

        public void Dispose()
        {
            Environment.CurrentDirectory = this.previousDirectory;
            try { Directory.Delete(this.Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// The host side the adapters are given; only the configuration and agent state are used.
    /// </summary>
    public class TestExecutor : IExecutor
    {
        public TestExecutor(IAgentConfiguration configuration)
        {
            this.AgentConfiguration = configuration;
        }

        public IAgentConfiguration AgentConfiguration { get; }

        public AgentInfo AgentInfo { get; } = new AgentInfo();

        public IPulseEngine AgentPulseEngine { get; } = new ManualPulse();

        /// <summary>
        /// Monitoring responses the agent would send to the manager.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<CommandResponse> MonitoringResponses { get; } = new System.Collections.Concurrent.ConcurrentQueue<CommandResponse>();

        public IAdapterTransfer AdapterTransfer => null;

        public bool CanReboot { get; set; }

        public CommandResponse ExecuteCommand(ICommand<IModelCommand> command) => throw new NotSupportedException();

        public void SendCommandResponse(CommandResponse commandResponse) => throw new NotSupportedException();

        public void SendCommandResponseMonitoring(CommandResponse commandResponse) => this.MonitoringResponses.Enqueue(commandResponse);

        public void AddMonitorRuleResponseTask(MonitorRule monitorRule) => throw new NotSupportedException();

        public void RefreshManagerCommunication() => throw new NotSupportedException();
    }

    /// <summary>
    /// Pulse engine that never ticks by itself: the tests run the observers.
    /// </summary>
    public class ManualPulse : IPulseEngine
    {
        public void Attach(IPulseObserver observer) { }

        public void Detach(IPulseObserver observer) { }

        public void Notify() { }

        public void Notify(Type observerType) { }
    }

    [Serializable]
    public class EchoModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string Message { get; set; }
        public string[] MessageParams { get; set; }
    }

    [Serializable]
    public class EchoCommand : Command<EchoModel>
    {
        public override Guid AdapterGuid => typeof(EchoAdapter).GUID;
        public override Guid ControllerGuid => Guid.Empty;
        public override Guid CommandGuid => typeof(EchoCommand).GUID;
    }

    /// <summary>
    /// Adapter loaded from the configuration on every platform; answers with the executor it was
    /// built with.
    /// </summary>
    [Guid("5B0D7C1E-7D38-4C52-9F0A-3C1E2F6A9B11")]
    [CompatiblePlatforms(PlatformID.Unix, PlatformID.MacOSX, PlatformID.Win32NT)]
    public class EchoAdapter : IAdapter
    {
        public EchoAdapter(IExecutor executor)
        {
            this.AgentService = executor;
        }

        public IExecutor AgentService { get; }

        public bool IsAvailable() => true;

        public IModel Do(ICommand<IModelCommand> command)
        {
            return new EchoModel { Message = "echo:" + command.GetType().Name + ":" + (this.AgentService != null) };
        }
    }

    /// <summary>
    /// Adapter whose platforms exclude any OS the tests run on.
    /// </summary>
    [Guid("0E6A1D55-2E4B-4D7E-8C3A-7B9F1A2C4D66")]
    [CompatiblePlatforms(PlatformID.Xbox)]
    public class XboxOnlyAdapter : EchoAdapter
    {
        public XboxOnlyAdapter(IExecutor executor) : base(executor)
        {
        }
    }
}
