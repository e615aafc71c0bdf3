using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Miletia.Common;
using Xunit;

namespace Miletia.Agent.Tools.Tests
{
	public class UpdaterTests
	{
		private static void CompileExe(string path, string version)
		{
			string source = path + ".cs";
			File.WriteAllText(source, $"[assembly: System.Reflection.AssemblyFileVersion(\"{version}\")] class P {{ static void Main() {{ }} }}");
			using (Process mcs = Process.Start(new ProcessStartInfo("mcs", $"-out:\"{path}\" \"{source}\"") { UseShellExecute = false }))
			{
				mcs.WaitForExit();
				Assert.Equal(0, mcs.ExitCode);
			}
		}

		[Fact]
		public void DownloadsTheInstallerAndRefusesOneOlderThanTheAgent()
		{
			// The updater is run from its own copy of the agent's folder, beside an agent of version 2.0.
			string app = ToolRunner.TempFolder();
			foreach (string file in Directory.GetFiles(ToolRunner.AgentDirectory))
				File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
			CompileExe(Path.Combine(app, OemConfiguration.AgentName + ".exe"), "2.0.0.0");
			string installer = Path.Combine(ToolRunner.TempFolder(), "setup.exe");
			CompileExe(installer, "1.0.0.0");

			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			HttpListener server = new HttpListener();
			server.Prefixes.Add($"http://127.0.0.1:{port}/");
			server.Start();
			Task serving = Task.Run(() =>
			{
				HttpListenerContext context = server.GetContext();
				byte[] body = File.ReadAllBytes(installer);
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			});
			try
			{
				int exitCode = ToolRunner.Run(Path.Combine(app, OemConfiguration.UpdaterName + ".exe"), $"-f http://127.0.0.1:{port}/updates/setup.exe -s", out _, app);
				Assert.Equal((int)Miletia.Updater.UpdaterExitCode.DowngradeVersionNotAllowed, exitCode);
				Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(app, "setup.exe")));
			}
			finally
			{
				server.Close();
			}
		}
	}
}
