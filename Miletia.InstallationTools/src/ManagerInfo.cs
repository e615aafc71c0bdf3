/*
 * Answers installer queries: an identifier derived from the machine's SID, version comparison and
 * running-process counts. The parameterless constructor passes null, which disables logging.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Miletia.InstallationTools
{
	/// <summary>
	/// Retrieve information from afi
	/// </summary>
	public class ManagerInfo : InstallationToolBase
	{
		public ManagerInfo(DirectoryInfo baseDirectory) : base(baseDirectory)
		{
		}

		public ManagerInfo() : base(null)
		{
		}

		/// <summary>
		/// Return the manager identifier
		/// </summary>
		public string GetManagerIdentifier()
		{
			Guid managerIdentifier = Guid.Empty;
			try
			{
				// Example: S-1-5-21-111-222-333 splits into seven parts. Parts 4 to 6 give
				// "111222333", which is padded with 23 zeros to 32 hex digits, giving
				// 11122233-3000-0000-0000-000000000000. Any other part count, or any exception,
				// returns Guid.Empty as text.
				string[] mSidParts = ComputerUtils.GetSid().Value.Split('-');
				if (mSidParts.Length == 7)
				{
					string managerIdentifierStr = $"{mSidParts[4]}{mSidParts[5]}{mSidParts[6]}";
					for (int i = managerIdentifierStr.Length; i < 32; i++)
					{
						managerIdentifierStr += "0";
					}
					managerIdentifier = new Guid(managerIdentifierStr);
				}
			}
			catch (Exception e)
			{
				Log(e.ToString());
			}

			return managerIdentifier.ToString();
		}

		/// <summary>
		/// Compare version between 2 versions
		/// </summary>
		public int CompareVersions(string first, string second)
		{
			// Version throws on null or malformed text. Missing parts count as lower, so "1.2"
			// compared with "1.2.0" is negative.
			Version firstVersion = new Version(first);
			Version secondVersion = new Version(second);
			return firstVersion.CompareTo(secondVersion);
		}

		/// <summary>
		/// Count the number of running processes
		/// </summary>
		public int CountRunningProcesses(string process)
		{
			int result = 0;
			if (!string.IsNullOrWhiteSpace(process))
			{
				Process[] processArray = Process.GetProcessesByName(process);
				result = processArray.Length;
			}

			return result;
		}
	}
}
