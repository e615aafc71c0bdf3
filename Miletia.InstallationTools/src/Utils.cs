/*
 * Finds live processes by name and recovers a process's executable path from the command line that
 * WMI reports for it. GetProcesses returns IDs joined by commas, and GetProcessPath and
 * GetCommandLine take one such ID as a string. Failures are printed to the console and become
 * empty strings instead of exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace Miletia.InstallationTools
{
	public class Utils
	{
		public string GetProcesses(string processName)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(processName))
				{
					throw new ArgumentNullException(nameof(processName));
				}

				int[] processes = System.Diagnostics.Process.GetProcessesByName(processName)
					.Where(x => IsRunning(x))
					.Select(x => x.Id)
					.ToArray();

				return string.Join(",", processes);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				return string.Empty;
			}
		}

		private static bool IsRunning(System.Diagnostics.Process process)
		{
			try
			{
				return !process.HasExited;
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// Win32Exception from HasExited, such as when access is denied, keeps the process
				// in the list instead of dropping it.
				return true;
			}
		}

		public string GetProcessPath(string pid)
		{
			string commandLine = this.GetCommandLine(pid);
			if (string.IsNullOrWhiteSpace(commandLine))
			{
				return string.Empty;
			}

			// A quoted path ends at the closing quote, otherwise at the first space, and with
			// neither the whole line is used; "\"C:\\a b\\x.exe\" -q" yields C:\a b\x.exe.
			bool quoted = commandLine.StartsWith("\"");
			int endQuote = quoted ? commandLine.IndexOf('"', 1) : commandLine.IndexOf(' ');
			if (endQuote < 0)
			{
				endQuote = commandLine.Length;
			}

			string path = quoted ? commandLine.Substring(1, endQuote - 1) : commandLine.Substring(0, endQuote);
			// FullName resolves a relative path against the current directory.
			return new FileInfo(path).FullName;
		}

		public string GetCommandLine(string pid)
		{
			try
			{
				int processId;
				if (!int.TryParse(pid, out processId))
				{
					throw new ArgumentException("Bad process ID", "processId");
				}

				return this.GetCommandLine(processId);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				return string.Empty;
			}
		}

		private string GetCommandLine(int pid)
		{
			ManagementScope managementScope = new ManagementScope();
			ObjectQuery objectQuery = new SelectQuery("Win32_Process", $"ProcessId = {pid}", new[] {"CommandLine"});
			ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);

			using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
			{
				// No matching process, for example one that has already exited, gives null here
				// and so an empty result.
				ManagementBaseObject managementBaseObject = managementObjectCollection.Cast<ManagementBaseObject>().SingleOrDefault();

				return managementBaseObject?["CommandLine"]?.ToString() ?? string.Empty;
			}
		}
	}
}
