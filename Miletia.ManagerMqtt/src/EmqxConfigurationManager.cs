/*
 * Reads the EMQX broker's etc/emqx.conf under a given root directory. It can rewrite that file so
 * that only the TLS listeners stay active, then extracts the SSL and WSS listener settings into a
 * LocalBrokerConfiguration. It also writes the certificate, key and chain files to the paths those
 * settings name. Callers construct it, then call LoadOnly or LoadAndCheck; both read the file into
 * _configuration before parsing, and LoadAndCheck runs the remediation pass first, which may save
 * the file and verify it again. UpdateCertificatesFiles takes its target paths from the parsed
 * configuration, so it throws until a load method has finished, and several failures set
 * MqttEngine.IssueType before throwing.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System;
using System.IO;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.ManagerMqtt
{
    /// <summary>
    /// EMQX configuration loader and checker
    /// </summary>
    internal class EmqxConfigurationManager
    {
        /// <summary>
        /// Keys whose active lines Check comments out: anonymous access and the plain TCP and
        /// WebSocket external listeners.
        /// </summary>
        private const String ALLOW_ANONYMOUS_KEY = "allow_anonymous";
        private const String LISTENER_TCP_EXTERNAL_KEY = "listener.tcp.external";
        private const String LISTENER_WS_EXTERNAL_KEY = "listener.ws.external";

        /// <summary>
        /// Line patterns for those keys, anchored with "^" in Check under Multiline. The leading [
        /// \t]* lets indented entries match without crossing into the previous line, and a line
        /// that begins with "#" never matches, so a disabled entry stays disabled. The TCP and WS
        /// patterns allow any text after the key, so sub-keys such as
        /// listener.tcp.external.acceptors are caught too, while listener.wss.external lines do not
        /// match the WS pattern.
        /// </summary>
        private const String ALLOW_ANONYMOUS = @"[ \t]*((?<key>" + ALLOW_ANONYMOUS_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_TCP_EXTERNAL_ALL = @"[ \t]*((?<key>" + LISTENER_TCP_EXTERNAL_KEY + @".*)\s*=\s*(?<value>.*))$";
        private const String LISTENER_WS_EXTERNAL_ALL = @"[ \t]*((?<key>" + LISTENER_WS_EXTERNAL_KEY + @".*)\s*=\s*(?<value>.*))$";

        /// <summary>
        /// Exact key names of the TLS listener settings; Check and Load build their patterns from
        /// them and Load uses them as switch labels, so each must equal the key text in emqx.conf.
        /// </summary>
        private const String LISTENER_SSL_EXTERNAL_KEY = "listener.ssl.external";
        private const String LISTENER_SSL_EXTERNAL_KEYFILE_KEY = "listener.ssl.external.keyfile";
        private const String LISTENER_SSL_EXTERNAL_CERTFILE_KEY = "listener.ssl.external.certfile";
        private const String LISTENER_SSL_EXTERNAL_CACERTFILE_KEY = "listener.ssl.external.cacertfile";
        private const String LISTENER_WSS_EXTERNAL_KEY = "listener.wss.external";
        private const String LISTENER_WSS_EXTERNAL_MQTT_PATH_KEY = "listener.wss.external.mqtt_path";
        private const String LISTENER_WSS_EXTERNAL_KEYFILE_KEY = "listener.wss.external.keyfile";
        private const String LISTENER_WSS_EXTERNAL_CERTFILE_KEY = "listener.wss.external.certfile";
        private const String LISTENER_WSS_EXTERNAL_CACERTFILE_KEY = "listener.wss.external.cacertfile";

        private const String LISTENER_SSL_EXTERNAL = @"\s*((?<key>" + LISTENER_SSL_EXTERNAL_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_SSL_EXTERNAL_KEYFILE = @"\s*((?<key>" + LISTENER_SSL_EXTERNAL_KEYFILE_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_SSL_EXTERNAL_CERTFILE = @"\s*((?<key>" + LISTENER_SSL_EXTERNAL_CERTFILE_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_SSL_EXTERNAL_CACERTFILE = @"\s*((?<key>" + LISTENER_SSL_EXTERNAL_CACERTFILE_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_WSS_EXTERNAL = @"\s*((?<key>" + LISTENER_WSS_EXTERNAL_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_WSS_EXTERNAL_MQTT_PATH = @"\s*((?<key>" + LISTENER_WSS_EXTERNAL_MQTT_PATH_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_WSS_EXTERNAL_KEYFILE = @"\s*((?<key>" + LISTENER_WSS_EXTERNAL_KEYFILE_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_WSS_EXTERNAL_CERTFILE = @"\s*((?<key>" + LISTENER_WSS_EXTERNAL_CERTFILE_KEY + @")\s*=\s*(?<value>.*))$";
        private const String LISTENER_WSS_EXTERNAL_CACERTFILE = @"\s*((?<key>" + LISTENER_WSS_EXTERNAL_CACERTFILE_KEY + @")\s*=\s*(?<value>.*))$";

        private readonly ILogger _logger;
        private readonly String _dns;
        private readonly DirectoryInfo _rootDirectory;
        private readonly FileInfo _file;
        /// <summary>
        /// Text of emqx.conf, set by ReadFile and, after Check saves, replaced by the text read
        /// back from disk.
        /// </summary>
        private String _configuration;
        /// <summary>
        /// Stays null until Load runs; UpdateCertificatesFiles refuses to work while it is null.
        /// </summary>
        private LocalBrokerConfiguration _brokerConfiguration;

        /// <summary>
        /// Returns null until LoadOnly or LoadAndCheck has finished.
        /// </summary>
        internal LocalBrokerConfiguration Configuration { get { return _brokerConfiguration; } }

        /// <summary>
        /// Only checks the arguments and that the file exists; nothing is read until a load method
        /// is called, and dns is later copied into each loaded configuration as the host part of
        /// its end points.
        /// </summary>
        internal EmqxConfigurationManager(DirectoryInfo emqxDirectory, String dns)
        {
            if (emqxDirectory == null)
            {
                throw new ArgumentNullException("emqxDirectory");
            }

            if (String.IsNullOrWhiteSpace(dns))
            {
                MqttEngine.IssueType = MqttIssueType.DnsNotConfigured;
                throw new ArgumentNullException("dns");
            }

            _logger = Logger.GetLogger(this, "MQTT");

            _dns = dns;
            _rootDirectory = emqxDirectory;
            // The path is fixed relative to the root, so a root of C:\emqx on Windows gives
            // C:\emqx\etc\emqx.conf.
            var mqttFile = new FileInfo(Path.Combine(_rootDirectory.FullName, "etc", "emqx.conf"));
            if (!mqttFile.Exists)
            {
                MqttEngine.IssueType = MqttIssueType.ConfigurationFileNotFound;
                throw new FileNotFoundException(String.Format("The EMQX configuration file {0} does not exist.", mqttFile.FullName), mqttFile.FullName);
            }

            _file = mqttFile;
        }

        /// <summary>
        /// Disable the key present at the match position
        /// </summary>
        /// <param name="match">The match of key to disable</param>
        /// <returns>The key, commented out</returns>
        private String DisableMatchingKey(Match match)
        {
            _logger.Debug(String.Format("Apply remediation rule: Disable the configuration key {0}", match.Groups["key"].Value));
            // Prefixes "## " to the whole matched line, leading blanks included, so
            // "allow_anonymous = true" becomes "## allow_anonymous = true", which the removal
            // patterns no longer match in the second pass.
            return "## " + match.Value;
        }

        /// <summary>
        /// Enable the key present at the match position
        /// </summary>
        /// <param name="match">The match of key to enable</param>
        /// <returns>The key, uncommented</returns>
        private String EnableMatchingKey(Match match)
        {
            _logger.Debug(String.Format("Apply remediation rule: Enable the configuration key {0}", match.Groups["key"].Value));
            // Group 1 is the outer unnamed group, because .NET numbers unnamed groups before named
            // ones; it holds "key = value" without the leading "#" characters and blanks, so "##
            // listener.ssl.external = 8883" becomes "listener.ssl.external = 8883".
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Check and secure the configuration
        /// </summary>
        /// <param name="applyRemediationRules">Indicates if the remediation rules should be applied</param>
        private void Check(Boolean applyRemediationRules = true)
        {
            // Works on a local copy and compares it with _configuration at the end, so the file is
            // written only when some rule changed the text. With applyRemediationRules false,
            // every rule that would still change the text throws instead, which makes that call a
            // pure verification. The default call saves and then calls itself once with false, so
            // recursion goes at most one level deep.
            var configuration = _configuration;

            // Replace windows style line ending to unix
            String eolFixed = configuration.Replace("\r\n", "\n");
            // In the verification pass, any "\r\n" left means the saved file did not keep this
            // fix, so it throws.
            if (eolFixed != null && configuration != eolFixed)
            {
                if (!applyRemediationRules)
                    throw new Exception("Remediation rule for line endings was not successfully applied");

                _logger.Debug("Apply remediation rule: Replace Windows line endings by Unix line endings");
                configuration = eolFixed;
            }

            // Remove not authorized entry point (Anonymous users and TCP listeners)
            Regex regexAnon = new Regex("^" + ALLOW_ANONYMOUS, RegexOptions.Multiline);
            Regex regexTcp = new Regex("^" + LISTENER_TCP_EXTERNAL_ALL, RegexOptions.Multiline);
            Regex regexWs = new Regex("^" + LISTENER_WS_EXTERNAL_ALL, RegexOptions.Multiline);

            List<Regex> removal = new List<Regex>();
            // A pattern is kept only when it matches somewhere, so the replace loop below can
            // treat an unchanged result as an error.
            if (regexAnon.IsMatch(configuration))
                removal.Add(regexAnon);
            if (regexTcp.IsMatch(configuration))
                removal.Add(regexTcp);
            if (regexWs.IsMatch(configuration))
                removal.Add(regexWs);

            if (removal.Count == 0)
            {
                _logger.Info("EMQX configuration is secured");
            }
            else
            {
                // Need to remove insured entry points
                if (!applyRemediationRules)
                    throw new Exception("Remediation rules for security was not successfully applied");
                _logger.Warn("EMQX configuration is not secured");

                // Each regex replaces all its matching lines at once; because it matched before,
                // an unchanged result stops the method with an exception before anything is
                // written to disk.
                foreach (var resolver in removal)
                {
                    String replaced = resolver.Replace(configuration, new MatchEvaluator(DisableMatchingKey));
                    if (replaced == configuration)
                    {
                        throw new Exception(String.Format("Unable to disable the keys matching to {0}", resolver));
                    }
                    configuration = replaced;
                }
            }

            // Check we have at least one secured entry point
            Regex regexSsl = new Regex(@"^#+\s*((?<key>" + LISTENER_SSL_EXTERNAL_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexSslKeyFile = new Regex(@"^#+\s*((?<key>" + LISTENER_SSL_EXTERNAL_KEYFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexSslCertFile = new Regex(@"^#+\s*((?<key>" + LISTENER_SSL_EXTERNAL_CERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexSslCaCertFile = new Regex(@"^#+\s*((?<key>" + LISTENER_SSL_EXTERNAL_CACERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWss = new Regex(@"^#+\s*((?<key>" + LISTENER_WSS_EXTERNAL_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssPath = new Regex(@"^#+\s*((?<key>" + LISTENER_WSS_EXTERNAL_MQTT_PATH_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssKeyFile = new Regex(@"^#+\s*((?<key>" + LISTENER_WSS_EXTERNAL_KEYFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssCertFile = new Regex(@"^#+\s*((?<key>" + LISTENER_WSS_EXTERNAL_CERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssCaCertFile = new Regex(@"^#+\s*((?<key>" + LISTENER_WSS_EXTERNAL_CACERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            var enabling = new List<Regex>();
            if (regexSsl.IsMatch(configuration))
                enabling.Add(regexSsl);
            if (regexSslKeyFile.IsMatch(configuration))
                enabling.Add(regexSslKeyFile);
            if (regexSslCertFile.IsMatch(configuration))
                enabling.Add(regexSslCertFile);
            if (regexSslCaCertFile.IsMatch(configuration))
                enabling.Add(regexSslCaCertFile);
            if (regexWss.IsMatch(configuration))
                enabling.Add(regexWss);
            if (regexWssPath.IsMatch(configuration))
                enabling.Add(regexWssPath);
            if (regexWssKeyFile.IsMatch(configuration))
                enabling.Add(regexWssKeyFile);
            if (regexWssCertFile.IsMatch(configuration))
                enabling.Add(regexWssCertFile);
            if (regexWssCaCertFile.IsMatch(configuration))
                enabling.Add(regexWssCaCertFile);

            // As in the removal step, the verification pass throws when any of these keys is still
            // commented out.
            if (enabling.Count != 0)
            {
                // Need to reactivate the secured one
                if (!applyRemediationRules)
                    throw new Exception("Remediation rules for security was not successfully applied");

                foreach (var resolver in enabling)
                {
                    String replaced = resolver.Replace(configuration, new MatchEvaluator(EnableMatchingKey));
                    if (replaced == configuration)
                    {
                        throw new Exception(String.Format("Unable to enable the keys matching to {0}", resolver));
                    }
                    configuration = replaced;
                }
            }

            // In the verification pass every change throws earlier, so arriving here with false
            // means the saved file passed all rules; in the first pass an unchanged copy means the
            // file already complied and nothing is written.
            if (configuration == _configuration)
            {
                if (!applyRemediationRules)
                    _logger.Info("The remediation rules has been successfully applied");
                return;
            }
            // Configuration is updated, save it
            _logger.Info(String.Format("Save the EMQX configuration to file {0}", _file));
            // The text is read back after writing, so the verification pass and the later Load
            // work on what is actually on disk.
            File.WriteAllText(_file.FullName, configuration);
            _configuration = File.ReadAllText(_file.FullName);

            // And check the configuration again.
            _logger.Info("Check the good appliance of the remediation rules");
            // LoadAndCheck turns any exception from this pass into the NotSecuredConfiguration
            // issue.
            Check(false);
        }

        /// <summary>
        /// Load the configuration
        /// </summary>
        private void Load()
        {
            // Builds a new LocalBrokerConfiguration from _configuration, so ReadFile must have run
            // first. For each key only the first active line counts; a commented line is skipped
            // because only whitespace may come between the line start and the key. Missing keys or
            // blank values leave the defaults, which are port 0 and no file.
            _logger.Info("Load the configuration");

            Regex regexSsl = new Regex(@"^\s*((?<key>" + LISTENER_SSL_EXTERNAL_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexSslKeyFile = new Regex(@"^\s*((?<key>" + LISTENER_SSL_EXTERNAL_KEYFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexSslCertFile = new Regex(@"^\s*((?<key>" + LISTENER_SSL_EXTERNAL_CERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexSslCaCertFile = new Regex(@"^\s*((?<key>" + LISTENER_SSL_EXTERNAL_CACERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWss = new Regex(@"^\s*((?<key>" + LISTENER_WSS_EXTERNAL_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssPath = new Regex(@"^\s*((?<key>" + LISTENER_WSS_EXTERNAL_MQTT_PATH_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssKeyFile = new Regex(@"^\s*((?<key>" + LISTENER_WSS_EXTERNAL_KEYFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssCertFile = new Regex(@"^\s*((?<key>" + LISTENER_WSS_EXTERNAL_CERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);
            Regex regexWssCaCertFile = new Regex(@"^\s*((?<key>" + LISTENER_WSS_EXTERNAL_CACERTFILE_KEY + @")\s*=\s*(?<value>.*))$", RegexOptions.Multiline);

            List<Match> matchs = new List<Match>();

            matchs.Add(regexSsl.Match(_configuration));
            matchs.Add(regexSslKeyFile.Match(_configuration));
            matchs.Add(regexSslCertFile.Match(_configuration));
            matchs.Add(regexSslCaCertFile.Match(_configuration));
            matchs.Add(regexWss.Match(_configuration));
            matchs.Add(regexWssPath.Match(_configuration));
            matchs.Add(regexWssKeyFile.Match(_configuration));
            matchs.Add(regexWssCertFile.Match(_configuration));
            matchs.Add(regexWssCaCertFile.Match(_configuration));

            LocalBrokerConfiguration configuration = new LocalBrokerConfiguration();
            configuration.Dns = _dns;

            foreach (Match match in matchs)
            {
                if (match.Success)
                {
                    String key = match.Groups["key"].Value;
                    // LoadOnly does not normalise line endings, and with "\r\n" endings the value
                    // group ends in "\r" because "$" matches only before "\n"; trimming it keeps
                    // ports parseable and file paths exact.
                    String value = match.Groups["value"].Value.TrimEnd('\r');

                    if (String.IsNullOrWhiteSpace(value))
                        continue;
                    _logger.Debug("Value found for configuration " + key + " => " + value);

                    switch (key)
                    {
                        case LISTENER_SSL_EXTERNAL_KEY:
                            // GetPort returns 0 for an unusable value, so such a port shows as
                            // ":0" in the end points.
                            configuration.SslPort = GetPort(value);
                            break;
                        case LISTENER_SSL_EXTERNAL_KEYFILE_KEY:
                            configuration.SslKeyFile = GetFile(value);
                            break;
                        case LISTENER_SSL_EXTERNAL_CERTFILE_KEY:
                            configuration.SslCertFile = GetFile(value);
                            break;
                        case LISTENER_SSL_EXTERNAL_CACERTFILE_KEY:
                            configuration.SslCaCertFile = GetFile(value);
                            break;
                        case LISTENER_WSS_EXTERNAL_KEY:
                            configuration.WssPort = GetPort(value);
                            break;
                        case LISTENER_WSS_EXTERNAL_MQTT_PATH_KEY:
                            // Kept as written; WssEndPoint adds a "/" only when the path lacks
                            // one.
                            configuration.WssPath = value;
                            break;
                        case LISTENER_WSS_EXTERNAL_KEYFILE_KEY:
                            configuration.WssKeyFile = GetFile(value);
                            break;
                        case LISTENER_WSS_EXTERNAL_CERTFILE_KEY:
                            configuration.WssCertFile = GetFile(value);
                            break;
                        case LISTENER_WSS_EXTERNAL_CACERTFILE_KEY:
                            configuration.WssCaCertFile = GetFile(value);
                            break;
                    }
                }
            }

            _logger.Debug("EMQX SSL EndPoint: " + configuration.SslEndPoint);
            _logger.Debug(String.Format("EMQX SSL Key file: {0}", configuration.SslKeyFile));
            _logger.Debug(String.Format("EMQX SSL Cert file: {0}", configuration.SslCertFile));
            _logger.Debug(String.Format("EMQX SSL CA cert file: {0}", configuration.SslCaCertFile));

            _logger.Debug("EMQX WSS EndPoint: " + configuration.WssEndPoint);
            _logger.Debug(String.Format("EMQX WSS Key file: {0}", configuration.WssKeyFile));
            _logger.Debug(String.Format("EMQX WSS Cert file: {0}", configuration.WssCertFile));
            _logger.Debug(String.Format("EMQX WSS CA cert file: {0}", configuration.WssCaCertFile));

            // Assigned only after all keys are parsed, so Configuration never exposes a
            // half-filled object.
            _brokerConfiguration = configuration;
        }

        /// <summary>
        /// Resolves a configured path against the EMQX root: on Windows "/" becomes "\", so
        /// "etc/certs/key.pem" under C:\emqx gives C:\emqx\etc\certs\key.pem, and where both
        /// separators are "/" the replace changes nothing. A rooted value makes Path.Combine drop
        /// the root and keep the value as it is; the file need not exist.
        /// </summary>
        private FileInfo GetFile(String value)
        {
            String fixedValue = value.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            return new FileInfo(Path.Combine(_rootDirectory.FullName, fixedValue));
        }

        /// <summary>
        /// Accepts only plain integers from 1 to 65535: "8883" gives 8883, while "0", "-1",
        /// "70000", "abc" or a value with a host prefix before the port all give 0.
        /// </summary>
        private int GetPort(String value)
        {
            int port;
            if (!int.TryParse(value, out port))
                return 0;
            if (port <= 0 || port > ushort.MaxValue)
                return 0;
            return port;
        }

        /// <summary>
        /// Load the EMQX configuration without performing checks and security operations
        /// </summary>
        internal void LoadOnly()
        {
            // Parses the file as it is on disk, with no normalising or rewriting, so any insecure
            // listeners in it stay untouched.
            ReadFile();
            Load();
        }

        /// <summary>
        /// Load the EMQX configuration and perform checks and security operations
        /// </summary>
        internal void LoadAndCheck()
        {
            // The order matters: ReadFile fills _configuration, Check may rewrite it, and Load
            // then parses the remediated text.
            ReadFile();

            try
            {
                // Any exception from Check, file write errors included, is reported as
                // NotSecuredConfiguration before being rethrown with its original stack.
                Check();
            }
            catch
            {
                MqttEngine.IssueType = MqttIssueType.NotSecuredConfiguration;
                throw;
            }

            Load();
        }

        /// <summary>
        /// Read configuration file
        /// </summary>
        private void ReadFile()
        {
            // Replaces any previously loaded text, which is why both load methods call it first.
            _logger.Info(String.Format("Read the EMQX configuration from file {0}", _file.FullName));
            _configuration = File.ReadAllText(_file.FullName);
        }

        /// <summary>
        /// Export certificates to files used by EMQX for SSL and WSS
        /// </summary>
        /// <param name="certificate">Certificate to export for EMQX</param>
        internal void UpdateCertificatesFiles(X509Certificate2 certificate)
        {
            // All checks on the certificate run before any file is written, so a rejected
            // certificate leaves the existing files as they are.
            if (certificate == null)
                throw new ArgumentNullException("certificate");

            if (_brokerConfiguration == null)
                throw new InvalidOperationException("The configuration should be loaded before update certificates files");


            // Check the bound certificate
            if (!certificate.Verify())
            {
                // Verify runs chain validation under the basic policy, so a chain that cannot be
                // built or validated ends here.
                MqttEngine.IssueType = MqttIssueType.NotValidCertificate;
                throw new Exception("The bound certificate cound not be verified, unable to use it for EMQX");
            }
            if (!certificate.HasPrivateKey)
            {
                MqttEngine.IssueType = MqttIssueType.NotExportableCertificate;
                throw new Exception("The bound certificate does not contain the private key, unable to use it for EMQX");
            }
            try
            {
                // The cast fails for a key not held by RSACryptoServiceProvider, and the bare
                // throw covers a key that cannot be exported; both reach the catch and are
                // reported as NotExportableCertificate.
                if (!((System.Security.Cryptography.RSACryptoServiceProvider)certificate.PrivateKey).CspKeyContainerInfo.Exportable)
                    throw new Exception();
            }
            catch
            {
                MqttEngine.IssueType = MqttIssueType.NotExportableCertificate;
                throw new Exception("The private key of the bound certificate is not exportable, unable to use it for EMQX");
            }

            // This collection is written to the CA certificate files, while the leaf certificate
            // alone goes to the certificate files.
            X509Certificate2Collection fullChain = CertUtils.GetFullChain(certificate);

            // Export private key and certificates
            CertUtils.ExportPrivateKey(certificate, _brokerConfiguration.SslKeyFile);
            CertUtils.ExportToPem(certificate, _brokerConfiguration.SslCertFile);
            CertUtils.ExportToPem(fullChain, _brokerConfiguration.SslCaCertFile);

            // Each WSS file is written only when it is configured and has a path other than its
            // SSL counterpart, so a file shared by both listeners is written once; paths are
            // compared as FullName strings, so paths that differ only in letter case count as
            // different.
            if (_brokerConfiguration.WssKeyFile != null && _brokerConfiguration.WssKeyFile.FullName != _brokerConfiguration.SslKeyFile.FullName)
            {
                CertUtils.ExportPrivateKey(certificate, _brokerConfiguration.WssKeyFile);
            }
            if (_brokerConfiguration.WssCertFile != null && _brokerConfiguration.WssCertFile.FullName != _brokerConfiguration.SslCertFile.FullName)
            {
                CertUtils.ExportToPem(certificate, _brokerConfiguration.WssCertFile);
            }
            if (_brokerConfiguration.WssCaCertFile != null && _brokerConfiguration.WssCaCertFile.FullName != _brokerConfiguration.SslCaCertFile.FullName)
            {
                CertUtils.ExportToPem(fullChain, _brokerConfiguration.WssCaCertFile);
            }
        }
    }
}
