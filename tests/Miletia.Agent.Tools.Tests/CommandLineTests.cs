using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Miletia.Agent.Tools.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void AgentRestarterRefusesExtraArgumentsAfterDetached()
		{
			Assert.Equal(1, ToolRunner.Run(Path.Combine(ToolRunner.BinDirectory, "AgentRestarter.exe"), "/detached 1 2", out _));
		}

		[Fact]
		public void SetWallpaperWithoutVerbShowsHelpAndFails()
		{
			Assert.Equal(1, ToolRunner.Run("XcaliburW.Tools.SetWallpaper.exe", "", out _));
		}

		[Fact]
		public void PosManagerPrintsTheDevicesAsJson()
		{
			string folder = ToolRunner.TempFolder();
			string devices = Path.Combine(folder, "devices.xml");
			File.WriteAllText(devices,
				"<PosDevices>" +
				"<Device name=\"Scanner1\" claimable=\"true\" health=\"Internal HCheck: OK\"><Statistics><UPOSStat><Equipment>" +
				"<ManufacturerName>Acme</ManufacturerName><SerialNumber>SN-42</SerialNumber></Equipment></UPOSStat></Statistics></Device>" +
				"<Device name=\"Drawer1\" claimable=\"false\" />" +
				"</PosDevices>");

			int exitCode = ToolRunner.Run("XcaliburW.PosManager.exe", "", out string output, environment: new Dictionary<string, string> { { "MILETIA_POS_DEVICES", devices } });

			Assert.Equal(0, exitCode);
			Assert.Contains("Scanner1", output);
			Assert.Contains("SN-42", output);
			Assert.Contains("Acme", output);
			Assert.Contains("Internal HCheck: OK", output);
			Assert.Contains("Drawer1", output);
		}

		[Fact]
		public void InstallScreenLauncherRejectsAnUnknownOption()
		{
			Assert.Equal(1, ToolRunner.Run("XcaliburW.InstallScreen.Launcher.exe", "--unknown", out _));
		}
	}
}
