using System;
using System.IO;
using System.Xml;
using Miletia.DllUtils;
using Miletia.InstallationTools;
using Xunit;

namespace Miletia.Foundation.Tests
{
	public class InstallationToolsTests
	{
		private static string RunDllUtil(params string[] arguments)
		{
			TextWriter previous = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				return Launcher.Main(arguments) + ":" + output;
			}
			finally
			{
				Console.SetOut(previous);
			}
		}

		[Fact]
		public void DllUtilInvokesTheNamedMethodAndFailsOnAnUnknownType()
		{
			string dll = typeof(ManagerInfo).Assembly.Location;
			Assert.Equal("0:-1", RunDllUtil("", dll, "Miletia.InstallationTools.ManagerInfo", "CompareVersions", "1.2", "1.10"));
			Assert.Equal("-1:Type [Miletia.Nothing] not found", RunDllUtil("", dll, "Miletia.Nothing", "CompareVersions", "1.2", "1.10"));
			Assert.StartsWith("-1:Missing arguments", RunDllUtil("", dll));
		}

		[Fact]
		public void ConfigurationUtilsCarriesBackupSettingsAndRemovesKeys()
		{
			DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
			string backup = Path.Combine(folder.FullName, "old.config");
			string installed = Path.Combine(folder.FullName, "new.config");
			File.WriteAllText(backup, "<configuration><appSettings><add key=\"Server\" value=\"old-host\"/><add key=\"Custom\" value=\"1\"/></appSettings></configuration>");
			File.WriteAllText(installed, "<configuration><appSettings><add key=\"Server\" value=\"default\"/><add key=\"NewKey\" value=\"n\"/></appSettings></configuration>");
			ConfigurationUtils utils = new ConfigurationUtils(folder);

			utils.ApplyBackupedConfiguration(backup, installed);
			Assert.Equal("old-host", Value(installed, "Server"));
			Assert.Equal("1", Value(installed, "Custom"));
			Assert.Equal("n", Value(installed, "NewKey"));

			utils.RemoveConfiguration(installed, "Custom");
			Assert.Null(Value(installed, "Custom"));
			Assert.Equal("old-host", Value(installed, "Server"));
		}

		private static string Value(string path, string key)
		{
			XmlDocument document = new XmlDocument();
			document.Load(path);
			return document.SelectSingleNode($"//appSettings/add[@key='{key}']/@value")?.Value;
		}
	}
}
