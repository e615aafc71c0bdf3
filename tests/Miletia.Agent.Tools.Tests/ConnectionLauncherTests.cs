using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Miletia.Common;
using Miletia.Common.ConnectionLauncher;
using Xunit;

namespace Miletia.Agent.Tools.Tests
{
	public class ConnectionLauncherTests
	{
		/// <summary>
		/// Stands in for the agent's IPC server: records what it receives and accepts it.
		/// </summary>
		public class AgentServer : MarshalByRefObject, IRemoteObject
		{
			public static InfoConnectionLauncher Received;

			public bool SendInfo(InfoConnectionLauncher infoConnectionLauncher)
			{
				Received = infoConnectionLauncher;
				return true;
			}
		}

		[Fact]
		public void SendsTheConnectionToTheAgentAndExitsOnceAccepted()
		{
			// The launcher first waits for the tray process, found by its name.
			string folder = ToolRunner.TempFolder();
			string tray = Path.Combine(folder, OemConfiguration.NotificationTrayName);
			File.Copy("/bin/sleep", tray);
			File.SetAttributes(tray, FileAttributes.Normal);
			Process.Start("chmod", $"+x \"{tray}\"").WaitForExit();
			IpcChannel channel = new IpcChannel(new Hashtable { { "portName", "Miletia.ConnectionLauncher.IpcServer" }, { "name", "agent-test" } }, null, new BinaryServerFormatterSinkProvider());
			ChannelServices.RegisterChannel(channel, false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(AgentServer), "Miletia.ConnectionLauncher.RemotingObject", WellKnownObjectMode.Singleton);
			using (Process trayProcess = Process.Start(new ProcessStartInfo(tray, "60") { UseShellExecute = false }))
			{
				try
				{
					Assert.Equal(0, ToolRunner.Run("XcaliburW.ConnectionLauncher.exe", "/name=Desk1 /type=1", out _, timeoutMs: 30000));
				}
				finally
				{
					trayProcess.Kill();
					ChannelServices.UnregisterChannel(channel);
				}
			}
			Assert.Equal("Desk1", AgentServer.Received.ConnectionName);
			Assert.Equal(ConnectionType.RDP, AgentServer.Received.ConnectionType);
		}
	}
}
