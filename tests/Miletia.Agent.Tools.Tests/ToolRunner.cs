using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Miletia.Agent.Tools.Tests
{
	/// <summary>
	/// Runs a tool of the build under Mono, as the README starts it: from the agent's folder unless a path is given.
	/// </summary>
	internal static class ToolRunner
	{
		public static string BinDirectory => AppDomain.CurrentDomain.BaseDirectory;

		public static string AgentDirectory
		{
			get
			{
				DirectoryInfo directory = new DirectoryInfo(BinDirectory);
				while (!Directory.Exists(Path.Combine(directory.FullName, "Miletia.Agent.Core")))
					directory = directory.Parent;
				return Path.Combine(directory.FullName, "Miletia.Agent.Core", "bin", "Debug");
			}
		}

		public static int Run(string exe, string arguments, out string output, string workingDirectory = null, IDictionary<string, string> environment = null, int timeoutMs = 60000)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", $"\"{(Path.IsPathRooted(exe) ? exe : Path.Combine(AgentDirectory, exe))}\" {arguments}")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = workingDirectory ?? AgentDirectory
			};
			if (environment != null)
				foreach (KeyValuePair<string, string> pair in environment)
					info.EnvironmentVariables[pair.Key] = pair.Value;
			using (Process process = Process.Start(info))
			{
				output = process.StandardOutput.ReadToEnd();
				if (!process.WaitForExit(timeoutMs))
				{
					process.Kill();
					throw new TimeoutException(exe + " did not exit");
				}
				return process.ExitCode;
			}
		}

		public static string TempFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-tools-" + Guid.NewGuid().ToString("N"))).FullName;
		}
	}
}
