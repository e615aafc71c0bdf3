using System;
using System.IO;
using Miletia.PluginEngine;
using Miletia.PluginEngine.Core;
using Xunit;

namespace Miletia.Agent.Libraries.Tests
{
    public class EchoPlugin : IPlugin
    {
        public string Name => "echo";

        public IPluginBridge PluginBridge => null;

        public void OnStart(ActionContextInfo contextInfo) { }

        public void OnLogin(ActionContextInfo contextInfo) { }

        public void OnUnload(ActionContextInfo contextInfo) { }

        [Action("echo")]
        public PluginResult Echo(ActionContextInfo contextInfo)
        {
            return new PluginResult { Data = contextInfo.Parameters };
        }

        [Action("refuse")]
        public PluginResult Refuse(ActionContextInfo contextInfo)
        {
            return new PluginResult { Error = true, Message = "refused" };
        }
    }

    public class PluginEngineTests
    {
        private static IPlugin LoadEchoPlugin(PluginContextLoader loader)
        {
            return loader.Load<IPlugin>(new FileInfo(typeof(EchoPlugin).Assembly.Location));
        }

        [Fact]
        public void LoadsThePluginAndRunsAnAction()
        {
            using (var loader = new PluginContextLoader())
            {
                IPlugin plugin = LoadEchoPlugin(loader);

                PluginResult result = loader.ExecutePluginMethod(plugin, "echo", new ActionContextInfo { Parameters = "ping", AgentIdentifier = Guid.NewGuid() });

                Assert.Equal("echo", plugin.Name);
                Assert.False(result.Error);
                Assert.Equal("ping", result.Data);
                Assert.Equal(ErrorType.None, result.ErrorType);
            }
        }

        [Fact]
        public void AnErrorReportedByThePluginIsTaggedPlugin()
        {
            using (var loader = new PluginContextLoader())
            {
                PluginResult result = loader.ExecutePluginMethod(LoadEchoPlugin(loader), "refuse", new ActionContextInfo());

                Assert.True(result.Error);
                Assert.Equal("refused", result.Message);
                Assert.Equal(ErrorType.Plugin, result.ErrorType);
            }
        }

        [Fact]
        public void AnUnknownActionIsAnEngineError()
        {
            using (var loader = new PluginContextLoader())
            {
                PluginResult result = loader.ExecutePluginMethod(LoadEchoPlugin(loader), "missing", new ActionContextInfo());

                Assert.Equal(ErrorType.Engine, result.ErrorType);
                Assert.Contains("`missing`", result.Message);
            }
        }
    }
}
