using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;

namespace Miletia.Server.EndToEnd.Tests
{
    /// <summary>
    /// The web manager started by run/start-server on a new database, and a browser session on it.
    /// </summary>
    internal sealed class WebManager : IDisposable
    {
        private const int Port = 18080;
        // The https port the plain server administration reports to agents (they move to it once enrolled).
        private const int SslPort = 443;

        private readonly string database = "miletia_e2e_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        private readonly HttpClient client;
        private string token;

        public WebManager()
        {
            RunDirectory = Path.Combine(Path.GetTempPath(), "miletia-e2e-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(RunDirectory);
            try
            {
                StartServer("");
            }
            catch
            {
                Dispose();
                throw;
            }
            // The sign-in cookie is https only: the browser session goes to the https site, whose
            // certificate is the run directory's.
            var certificate = new X509Certificate2(CertificatePath);
            client = new HttpClient(new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (request, presented, chain, errors) => presented.RawData.SequenceEqual(certificate.RawData)
            })
            {
                BaseAddress = new Uri(AgentUrl + "/"),
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        public string RunDirectory { get; }

        /// <summary>
        /// The address agents are given (https, the certificate of the run directory).
        /// </summary>
        public string AgentUrl => "https://localhost:" + SslPort;

        public string CertificatePath => Path.Combine(RunDirectory, "miletia_certificate.cer");

        public static string RepositoryRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(directory.FullName, "run")))
                {
                    directory = directory.Parent;
                }
                return directory.FullName;
            }
        }

        /// <summary>
        /// Signs in as the first administrator as the manager asks on a new database: its default
        /// password replaced, then its two-factor authentication set up (the code from its key).
        /// </summary>
        public void SignIn(string password)
        {
            token = Token(Get("Account/Login"));
            Post("Account/Login", ("username", "admin"), ("password", "admin"), ("returnUrl", ""));
            token = Token(Get("Account/ChangeDefaultPassword"));
            Post("Account/ChangeDefaultPassword", ("password", password), ("confirm", password));
            token = Token(Get("Account/Configure2Fa"));
            var key = (string)JObject.Parse(Post("Account/GetQRCode", ("useCurrentUser", "true")))["ManualEntryKey"];
            Post("Account/Configure2Fa", ("pinCode", new Totp(Base32Encoding.ToBytes(key)).ComputeTotp()));
            token = Token(Get("Manager/Index"));
        }

        public string Get(string path) => Read(client.GetAsync(path).Result, path);

        /// <summary>
        /// Posts a form with the session's anti-forgery token.
        /// </summary>
        public string Post(string path, params (string Name, string Value)[] fields)
        {
            var form = fields.Select(x => new System.Collections.Generic.KeyValuePair<string, string>(x.Name, x.Value)).ToList();
            form.Add(new System.Collections.Generic.KeyValuePair<string, string>("__RequestVerificationToken", token));
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            return Read(client.SendAsync(request).Result, path);
        }

        private static string Read(HttpResponseMessage response, string path)
        {
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {response.Headers.Location} {Regex.Match(body, "<!--(.*?)-->", RegexOptions.Singleline).Groups[1].Value}");
            return body;
        }

        private static string Token(string page) => Regex.Match(page, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;

        private string StartServer(string argument)
        {
            var log = Path.Combine(RunDirectory, "start-server" + argument + ".log");
            var start = new ProcessStartInfo("bash", $"-c \"exec '{RepositoryRoot}/run/start-server' {argument} > '{log}' 2>&1\"") { UseShellExecute = false };
            start.EnvironmentVariables["MILETIA_PORT"] = Port.ToString();
            start.EnvironmentVariables["MILETIA_SSL_PORT"] = SslPort.ToString();
            start.EnvironmentVariables["MILETIA_RUN_DIR"] = RunDirectory;
            start.EnvironmentVariables["MILETIA_DB"] = database;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, File.ReadAllText(log));
            }
            return File.ReadAllText(log);
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            StartServer("stop");
            Run("mariadb", $"-h 127.0.0.1 -u miletia -pmiletia-ci -e \"DROP DATABASE IF EXISTS {database}\"");
            Directory.Delete(RunDirectory, true);
        }
    }
}
