/*
 * Runs versioned .sql upgrade scripts against a SQL Server database and logs to sql.log. The
 * public ExecuteScripts validates its arguments, builds and test-opens a connection string, and
 * stores the scripts folder, manager version and connection string in fields. The private overload
 * reads those fields, so it only works after the public one has set them. It groups scripts by the
 * version that starts each file name and runs the groups newer than the manager version, in
 * ascending order, over one connection. ExecuteScript splits each file into batches separated by
 * GO lines.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Miletia.InstallationTools
{
	public class SqlServerHelper : InstallationToolBase
	{
		private const string LOGFILE_NAME = "sql.log";
		private DirectoryInfo _scriptsDirectory;
		private Version _managerVersion;
		private string _connectionString;
		public SqlServerHelper(DirectoryInfo baseDirectory) : base(baseDirectory, LOGFILE_NAME)
		{
		}

		/// <summary>
		/// Executes all scripts since last 
		/// </summary>
		/// <returns>Returns a string message containing error message or done if all are done</returns>
		public string ExecuteScripts(string scriptsDirectory, string version, string server, string database, string user, string password)
		{
			// Returns "Done" when every script ran and the collected per-script errors otherwise.
			// It returns "Error: message (type)" when validation, connecting or script discovery
			// fails.
			try
			{
				#region Validation of parameters

				if (string.IsNullOrEmpty(scriptsDirectory))
				{
					throw new ArgumentNullException(nameof(scriptsDirectory));
				}

				if (string.IsNullOrEmpty(version))
				{
					throw new ArgumentNullException(nameof(version));
				}

				if (string.IsNullOrEmpty(server))
				{
					throw new ArgumentNullException(nameof(server));
				}

				if (string.IsNullOrEmpty(database))
				{
					throw new ArgumentNullException(nameof(database));
				}

				this._scriptsDirectory = new DirectoryInfo(scriptsDirectory);
				// Malformed text such as "2.x" throws here, and the catch turns it into an Error
				// string.
				this._managerVersion = new Version(version);

				SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder
				{
					DataSource = server,
					InitialCatalog = database
				};

				// When both are blank, Windows authentication is used. Supplying only one of them
				// is rejected.
				if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
				{
					sqlConnectionStringBuilder.IntegratedSecurity = true;
				}
				else
				{
					if (string.IsNullOrEmpty(user))
					{
						throw new ArgumentException("User is required when password is provided", nameof(user));
					}

					if (string.IsNullOrEmpty(password))
					{
						throw new ArgumentException("Password is required when user is provided", nameof(password));
					}

					sqlConnectionStringBuilder.UserID = user;
					sqlConnectionStringBuilder.Password = password;
					sqlConnectionStringBuilder.IntegratedSecurity = false;
					sqlConnectionStringBuilder.PersistSecurityInfo = false;
					sqlConnectionStringBuilder.Encrypt = false;
					sqlConnectionStringBuilder.TrustServerCertificate = true;
				}

				this._connectionString = sqlConnectionStringBuilder.ToString();

				// This connection is only a test, so a bad server or bad credentials fail before
				// any script is touched.
				using (SqlConnection sqlConnection = new SqlConnection(this._connectionString))
				{
					sqlConnection.Open();
					this.Log($"Successfully connected to database {database} on server {server}");
					sqlConnection.Close();
				}
				#endregion
			}
			catch (Exception e)
			{
				this.Log(e.ToString());
				return $"Error: {e.Message} ({e.GetType()})";
			}

			this.Log("Credentials validated, execute scripts");

			// Execute the scripts against the database and return the result
			try
			{
				string errorMessage = ExecuteScripts(server, database);
				return string.IsNullOrEmpty(errorMessage) ? "Done" : errorMessage;
			}
			catch (Exception e)
			{
				this.Log(e.ToString());
				return $"Error: {e.Message} ({e.GetType()})";
			}
		}

		/// <summary>
		/// Returns an empty string when all selected scripts succeed, or the accumulated error
		/// lines.
		/// </summary>
		private string ExecuteScripts(string server, string database)
		{
			string errorMessage = string.Empty;

			// Only the top level of the folder is searched. A missing folder throws, and the
			// caller reports it.
			FileInfo[] files = this._scriptsDirectory.GetFiles("*.sql");

			IDictionary<Version, List<FileInfo>> scriptsToExecute = new Dictionary<Version, List<FileInfo>>();

			foreach (FileInfo file in files)
			{
				// The name must start with two to four dot-separated numbers. "2.3.1_AddTable.sql"
				// gives 2.3.1, while "3_x.sql", "v2.3.sql" and names whose numbers overflow
				// Version are skipped.
				Match match = Regex.Match(file.Name, @"^(?<version>[0-9]+(?>\.[0-9]+){1,3}).*");
				if (match.Success && Version.TryParse(match.Groups["version"].Value, out Version scriptVersion))
				{
					if (!scriptsToExecute.TryGetValue(scriptVersion, out List<FileInfo> versionFiles))
					{
						versionFiles = new List<FileInfo>();
						scriptsToExecute.Add(scriptVersion, versionFiles);
					}

					versionFiles.Add(file);
				}
			}

			// No matching script returns an empty string, which the caller reports as Done.
			if (scriptsToExecute.Count <= 0)
			{
				return errorMessage;
			}

			using (SqlConnection sqlConnection = new SqlConnection(this._connectionString))
			{
				sqlConnection.Open();
				this.Log($"Connected to database {database} on server {server}");

				foreach (Version scriptVersion in scriptsToExecute.Keys.OrderBy(x => x))
				{
					// Only strictly newer versions run. With manager version 2.3, scripts for 2.2
					// and 2.3 are skipped and 2.4 runs; 2.3.0 also runs, because missing parts
					// count as lower.
					bool needToRun = scriptVersion.CompareTo(this._managerVersion) > 0;
					this.Log($"Script found for version {scriptVersion}, need to run : {needToRun}");

					if (needToRun)
					{
						// Files of one version run in ordinal name order, so "2.4_B" runs before
						// "2.4_a".
						foreach (FileInfo scriptFile in scriptsToExecute[scriptVersion].OrderBy(x => x.Name, StringComparer.Ordinal))
						{
							try
							{
								this.ExecuteScript(sqlConnection, scriptFile, database);
							}
							catch (Exception e)
							{
								// The failure is recorded, and the loop moves on to the next file
								// and later versions, so scripts after a failure still run.
								string error = $"Error: {e.Message} ({e.GetType()}){Environment.NewLine}";
								errorMessage += error;
								this.Log(error);
							}
						}
					}
				}

				sqlConnection.Close();
			}

			return errorMessage;
		}

		/// <summary>
		/// Runs one file's batches in order on the shared open connection. The first failing batch
		/// throws, leaving earlier batches applied and later ones unrun.
		/// </summary>
		private void ExecuteScript(SqlConnection sqlConnection, FileInfo scriptFile, string databaseName)
		{
			if (scriptFile == null)
			{
				throw new ArgumentNullException(nameof(scriptFile));
			}

			if (!scriptFile.Exists)
			{
				throw new FileNotFoundException("The script file " + scriptFile.FullName + " was not found");
			}

			using (StreamReader streamReader = scriptFile.OpenText())
			{
				// The token is replaced by the bracket-quoted database name with ] doubled, so
				// My]Db becomes [My]]Db]. Lines holding only GO, in any case, split the text, and
				// blank batches are dropped.
				string[] script = Regex.Split(
						streamReader.ReadToEnd().Replace("[***DATABASE_NAME***]", $"[{databaseName.Replace("]", "]]")}]"), "^\\s*GO\\s*$",
						RegexOptions.Multiline | RegexOptions.IgnoreCase)
					.Where(x => !string.IsNullOrWhiteSpace(x))
					.Select(x => x.Trim())
					.ToArray();

				this.Log($"{script.Length} SQL commands to execute");

				foreach (string sql in script)
				{
					this.Log($"Execute SQL command : {Environment.NewLine}{sql}");

					using (SqlCommand sqlCommand = new SqlCommand(sql, sqlConnection))
					{
						// The result is the affected row count, or -1 for statements that affect
						// no rows.
						int result = sqlCommand.ExecuteNonQuery();
						this.Log($"SQL command executed, total lines : {result}");
					}
				}
			}
		}
	}
}
