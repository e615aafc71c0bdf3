/*
 * Shared base that gives each tool an append-only log file in a base directory. The file is named
 * by the subclass or defaults to installationTools.log.
 */
using System;
using System.IO;

namespace Miletia.InstallationTools
{
	public abstract class InstallationToolBase
	{
		private const string LOGFILE_NAME = "installationTools.log";
		
		private readonly DirectoryInfo _baseDirectory;
		private readonly string _logFileName;

		/// <param name="_baseDirectory">Represents the AFI Install directory, where the log file will be put</param>
		protected InstallationToolBase(DirectoryInfo _baseDirectory, string logFileName = null)
		{
			this._baseDirectory = _baseDirectory;
			this._logFileName = logFileName ?? LOGFILE_NAME;
		}
		
		/// <summary>
		/// Log message to the log file
		/// </summary>
		/// <param name="data">Message to log to the file</param>
		/// <param name="includeTimestamp">Include or not the timestamp with the log</param>
		protected void Log(string data, bool includeTimestamp = true)
		{
			// A null or nonexistent directory turns logging into a no-op, so tools constructed
			// with null never write a log.
			if (this._baseDirectory == null || !this._baseDirectory.Exists)
			{
				return;
			}

			// Null data throws here. Trimming drops surrounding blank lines from multi-line
			// messages.
			data = data.Trim();
			using (StreamWriter streamWriter = File.AppendText(Path.Combine(this._baseDirectory.FullName, this._logFileName)))
			{
				streamWriter.WriteLine(includeTimestamp ? $"{DateTime.Now:G} - {data}" : data);
			}
		}
	}
}
