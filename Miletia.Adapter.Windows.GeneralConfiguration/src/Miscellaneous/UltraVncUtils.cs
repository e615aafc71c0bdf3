/*
 * Reads and edits the UltraVNC ultravnc.ini file in a given installation directory.
 * GetPortFromConfigurationFile has GetUltraVncConfiguration parse the file into a
 * section-to-settings dictionary, then reads PortNumber from the admin section and falls back to
 * 5900 on any problem. ConfigureService rewrites the file in place so that it holds one
 * service_commandline setting, built from the given repeater ID, manager IP, port and the ini
 * path.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using Miletia.Common.Logging;

    /// <summary>
    /// UltraVNC utility class.
    /// </summary>
    public class UltraVncUtils
    {
        private const string ULTRA_VNC_APPLICATION_INI = "ultravnc.ini";
        private readonly ILogger _logger;

        internal UltraVncUtils()
        {
            _logger = Logger.GetLogger(this);
        }

        /// <summary>
        /// Returns the admin section's PortNumber when it parses as an int. A null or missing
        /// directory, a missing file, a missing section or key, an unparsable value, or an
        /// exception during parsing all end at the 5900 default.
        /// </summary>
        internal int GetPortFromConfigurationFile(DirectoryInfo installationLocation)
        {
            if (installationLocation != null && installationLocation.Exists)
            {
                try
                {
                    if (GetUltraVncConfiguration(installationLocation).TryGetValue("admin", out IDictionary<string, string> adminConfiguration))
                    {
                        if (adminConfiguration.TryGetValue(@"PortNumber", out string portValue) && int.TryParse(portValue, out int result))
                        {
                            return result;
                        }
                        else
                        {
                            _logger.Warn("Unable to find the PortNumber setting from the 'admin' UltraVNC configuration");
                        }
                    }
                    else
                    {
                        _logger.Warn("Unable to find 'admin' section from the UltraVNC configuration");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Unable to retrieve the VNC port from the UltraVNC configuration", ex);
                }
            }

            return 5900;
        }

        private IDictionary<string, IDictionary<string, string>> GetUltraVncConfiguration(DirectoryInfo installationDirectory)
        {
            if (installationDirectory == null)
            {
                throw new ArgumentNullException("installationDirectory");
            }

            FileInfo configurationFile = new FileInfo(Path.Combine(installationDirectory.FullName, ULTRA_VNC_APPLICATION_INI));
            if (!configurationFile.Exists)
            {
                // This exception is caught by GetPortFromConfigurationFile, which then logs it and
                // returns the default port.
                throw new FileNotFoundException("The configuration file for UltraVNC was not found.", configurationFile.FullName);
            }

            IDictionary<string, IDictionary<string, string>> categories = new Dictionary<string, IDictionary<string, string>>();
            using (var configurationStream = configurationFile.OpenRead())
            {
                using (var rd = new StreamReader(configurationStream))
                {
                    string line = null;
                    // Settings that appear before the first [section] header fall under
                    // "@default", which is never added to the dictionary, so those lines are
                    // dropped.
                    string currentCategory = "@default";
                    while ((line = rd.ReadLine()) != null)
                    {
                        // A line matches either as a whole "[name]" header or as "key=value",
                        // where the key runs up to the first '=' and is not trimmed. For example,
                        // "PortNumber=5901" gives key "PortNumber" and value "5901", but
                        // "PortNumber = 5901" gives key "PortNumber ". Blank lines and other text
                        // match neither and are skipped.
                        var match = Regex.Match(line, @"^(?>(?<category>\[(?<name>[^\]]+)\])|(?<config>(?<key>[^=]+)=(?<value>.*)))$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
                        if (match.Success)
                        {
                            Group categoryGroup = match.Groups["category"];
                            Group configGroup = match.Groups["config"];
                            if (categoryGroup.Success && !configGroup.Success)
                            {
                                currentCategory = match.Groups["name"].Value;

                                // add empty dict if not yet set for current category
                                // note that the same category can appear multiple times...
                                // In order to read the whole file, we need to group them
                                if (!categories.ContainsKey(currentCategory))
                                {
                                    // Section names are compared case-sensitively by the default
                                    // comparer, so an "[Admin]" header does not satisfy the
                                    // caller's "admin" lookup.
                                    categories.Add(currentCategory, new Dictionary<string, string>());
                                }
                            }
                            else if (!categoryGroup.Success && configGroup.Success)
                            {
                                if (categories.ContainsKey(currentCategory))
                                {
                                    // Add throws ArgumentException when a key repeats within a
                                    // section, including across repeated headers of the same name,
                                    // and the caller's catch then returns the default port.
                                    categories[currentCategory].Add(match.Groups["key"].Value, match.Groups["value"].Value);
                                }
                            }
                        }
                    }
                }
            }

            return categories;
        }

        internal void ConfigureService(DirectoryInfo installationDirectory, string repeaterId, string managerIp, int port)
        {
            StringBuilder sb = new StringBuilder();

            string ultraVncPath = Path.Combine(installationDirectory.FullName, ULTRA_VNC_APPLICATION_INI);
            string serviceCommandLine = string.Format("service_commandline=-autoreconnect ID::{0} -connect {1}::{2} -config \"{3}\"", repeaterId, managerIp, port, ultraVncPath);
            _logger.Info($"UltraVNC configuration file path {ultraVncPath}");
            _logger.Info($"UltraVNC configuration line to add : '{serviceCommandLine}'");
            // The index is -1 only when no service_commandline= text exists anywhere in the file.
            // In that case the new line is inserted right after each line containing [admin];
            // otherwise every existing service_commandline= line is replaced in place.
            int serviceCommandLineIndex = File.ReadAllText(ultraVncPath).IndexOf("service_commandline=", StringComparison.Ordinal);
            string[] lines = File.ReadAllLines(ultraVncPath);
            bool isServiceLineFound = false;
            foreach (string line in lines)
            {
                if (line.Contains(@"[admin]") && serviceCommandLineIndex == -1)
                {
                    sb.AppendLine(line);
                    sb.AppendLine(serviceCommandLine);
                    isServiceLineFound = true;
                }
                else if (line.Contains(@"service_commandline="))
                {
                    sb.AppendLine(serviceCommandLine);
                    isServiceLineFound = true;
                }
                else
                {
                    sb.AppendLine(line);
                }
            }

            // With neither an existing setting nor an [admin] header, a new [admin] section
            // holding the line is appended at the end.
            if (!isServiceLineFound)
            {
                sb.AppendLine(@"[admin]");
                sb.AppendLine(serviceCommandLine);
            }

            // The whole file is rewritten from the buffer, with every line ending in
            // Environment.NewLine.
            File.WriteAllText(ultraVncPath, sb.ToString());
        }
    }
}
