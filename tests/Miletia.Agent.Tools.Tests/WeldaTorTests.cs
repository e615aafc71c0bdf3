using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Plugin;
using Xunit;

namespace Miletia.Agent.Tools.Tests
{
	public class WeldaTorTests
	{
		private const string Sid = "S-1-5-21-4242";
		private const string StartMenuKey = @"SOFTWARE\Classes\CLSID\{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}";

		/// <summary>
		/// Stands in for the agent: the tray's helper answers that "bob" is logged on locally.
		/// </summary>
		private class AgentContext : IPluginContext
		{
			public List<string> Commands = new List<string>();

			public CommandResponse ExecuteCommand(ICommand<IModelCommand> command)
			{
				LaunchCmdModel model = (LaunchCmdModel)command.Model;
				Commands.Add(model.Path + " " + model.Parameters);
				if (model.Parameters == "GetUser")
					model.Output = new List<byte[]> { Console.OutputEncoding.GetBytes(Environment.MachineName + "\\bob") };
				return new CommandResponse { ResponseValue = model };
			}

			public AgentInfo AgentInfo { get; } = new AgentInfo { MachineName = Environment.MachineName };

			public IAgentConfiguration AgentConfiguration => null;
		}

		[Fact]
		public void SavesARuleAppliesItForTheMatchingUserAndDeletesIt()
		{
			// The agent's layout: <agent>/Plugins/weldaTor/weldaTor.dll beside <agent>/bin.
			string agent = ToolRunner.TempFolder();
			string pluginFolder = Directory.CreateDirectory(Path.Combine(agent, "Plugins", "weldaTor")).FullName;
			Directory.CreateDirectory(Path.Combine(agent, "bin"));
			File.Copy(Path.Combine(ToolRunner.BinDirectory, "weldaTor.dll"), Path.Combine(pluginFolder, "weldaTor.dll"));
			IPlugin plugin = (IPlugin)Activator.CreateInstance(Assembly.LoadFrom(Path.Combine(pluginFolder, "weldaTor.dll")).GetType("weldaTor.Lockdown"));
			// The logged-on user's hive, as Windows lists it under HKEY_USERS.
			Registry.SetValue($@"HKEY_USERS\{Sid}\Volatile Environment", "USERNAME", "bob");
			Registry.SetValue($@"HKEY_USERS\{Sid}\Volatile Environment", "USERDOMAIN", Environment.MachineName);
			Registry.LocalMachine.DeleteSubKeyTree(StartMenuKey, false);
			AgentContext context = new AgentContext();
			try
			{
				plugin.SetContext(context);
				Type keys = plugin.GetType().Assembly.GetType("weldaTor.Models.LockdownKey");
				string rule = "{\"Name\":\"kiosk\",\"Users\":[\"someone\",\"bob\"],\"Keys\":[{\"Key\":" + (int)Enum.Parse(keys, "StartMenuEnable") + "},{\"Key\":" + (int)Enum.Parse(keys, "ChangeWallpaperDisable") + "}]}";

				PluginResult added = plugin.ExecuteAction("AddRule", rule);

				Assert.False(added.Error, added.Message);
				Assert.Equal(rule, File.ReadAllText(Path.Combine(pluginFolder, "Rules", "kiosk.lck")));
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StartMenuKey))
					Assert.NotNull(key);
				// Disabling wallpaper changes sets the user's restriction flag.
				Assert.Equal(1, Registry.GetValue($@"HKEY_USERS\{Sid}\Software\Microsoft\Windows\CurrentVersion\Policies\ActiveDesktop", "NoChangingWallPaper", null));
				Assert.Contains(context.Commands, command => command.StartsWith("gpupdate /Force"));

				Assert.False(plugin.ExecuteAction("DeleteRule", "kiosk").Error);
				Assert.False(File.Exists(Path.Combine(pluginFolder, "Rules", "kiosk.lck")));
			}
			finally
			{
				Registry.Users.DeleteSubKeyTree(Sid, false);
				Registry.LocalMachine.DeleteSubKeyTree(StartMenuKey, false);
				// Written by the IE baseline the plug-in applies before each rule.
				Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\policies\Ratings", false);
			}
		}
	}
}
