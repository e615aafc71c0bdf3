using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;

namespace Miletia.Web.Manager.Views.Tests
{
    /// <summary>
    /// The web manager started by run/start-server on a new database, from a web root of links to
    /// Miletia.Web.Manager whose Web.config moves the VNC relay ports (so it can run beside another
    /// instance), and a browser session on it over https (the sign-in cookie is secure).
    /// </summary>
    public sealed class ViewsHost : IDisposable
    {
        private const int Port = 18280;
        private const int SslPort = 18643;

        private readonly string database = "miletia_views_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        private readonly HttpClient client;
        private readonly Lazy<bool> signedIn;
        private readonly string runDirectory = Path.Combine(Path.GetTempPath(), "miletia-views-" + Guid.NewGuid().ToString("N"));
        private string token;

        public ViewsHost()
        {
            var site = Directory.CreateDirectory(Path.Combine(runDirectory, "site")).FullName;
            var web = Path.Combine(RepositoryRoot, "Miletia.Web.Manager");
            foreach (var entry in Directory.GetFileSystemEntries(web).Where(x => Path.GetFileName(x) != "Web.config"))
                Run("ln", $"-s \"{entry}\" \"{site}/\"");
            File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(web, "Web.config"))
                .Replace("\"VncServerPort\" value=\"5500\"", "\"VncServerPort\" value=\"5520\"")
                .Replace("\"VncViewerPort\" value=\"5501\"", "\"VncViewerPort\" value=\"5521\""));
            Assert.Contains("http://127.0.0.1:" + Port + "/", StartServer(""));
            client = Browser();
            signedIn = new Lazy<bool>(() => { SignInFirstTime(); return true; });
        }

        /// <summary>
        /// A browser session with no cookie yet (the sign-in cookie is secure, so over https).
        /// </summary>
        private static HttpClient Browser()
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true;
            return new HttpClient(handler)
            {
                BaseAddress = new Uri("https://localhost:" + SslPort + "/"),
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        private static string RepositoryRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(directory.FullName, "run")))
                    directory = directory.Parent;
                return directory.FullName;
            }
        }

        /// <summary>
        /// Signs the session in (once for the tests of the host).
        /// </summary>
        public void SignIn() => _ = signedIn.Value;

        /// <summary>
        /// Signs in as the first administrator as the manager asks it the first time: its default
        /// password replaced, then two-factor authentication set up with the secret it gives.
        /// </summary>
        private void SignInFirstTime()
        {
            token = Token(Get("Manager/Error"));
            Post("Account/Login", ("username", "admin"), ("password", "admin"), ("returnUrl", ""));
            token = Token(Get("Account/ChangeDefaultPassword"));
            Post("Account/ChangeDefaultPassword", ("password", "ViewsTestPassword2026xyz"), ("confirm", "ViewsTestPassword2026xyz"));
            token = Token(Get("Account/Configure2Fa"));
            var secret = (string)JObject.Parse(Post("Account/GetQRCode", ("useCurrentUser", "true")))["ManualEntryKey"];
            Post("Account/Configure2Fa", ("pinCode", new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp()));
        }

        public string Get(string path) => Get(client, path, out _);

        /// <summary>
        /// The page and the Content-Security-Policy header it came with, in the session or, when
        /// anonymous, in a browser with no session.
        /// </summary>
        public string Get(string path, out string policy, bool anonymous = false)
        {
            if (!anonymous)
                return Get(client, path, out policy);
            using (var browser = Browser())
                return Get(browser, path, out policy);
        }

        private static string Get(HttpClient browser, string path, out string policy)
        {
            var response = browser.GetAsync(path).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {response.Headers.Location} {body}");
            policy = response.Headers.TryGetValues("Content-Security-Policy", out var values) ? string.Join("; ", values) : null;
            return body;
        }

        private string Post(string path, params (string Name, string Value)[] fields)
        {
            var form = fields.Select(x => new System.Collections.Generic.KeyValuePair<string, string>(x.Name, x.Value)).ToList();
            form.Add(new System.Collections.Generic.KeyValuePair<string, string>("__RequestVerificationToken", token));
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            var response = client.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {body}");
            return body;
        }

        private static string Token(string page) => Regex.Match(page, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;

        private string StartServer(string argument)
        {
            var log = Path.Combine(runDirectory, "start-server" + argument + ".log");
            var start = new ProcessStartInfo("bash", $"-c \"exec '{RepositoryRoot}/run/start-server' {argument} > '{log}' 2>&1\"") { UseShellExecute = false };
            start.EnvironmentVariables["MILETIA_WEBROOT"] = Path.Combine(runDirectory, "site");
            start.EnvironmentVariables["MILETIA_PORT"] = Port.ToString();
            start.EnvironmentVariables["MILETIA_SSL_PORT"] = SslPort.ToString();
            start.EnvironmentVariables["MILETIA_RUN_DIR"] = Path.Combine(runDirectory, "run");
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
                process.WaitForExit();
        }

        public void Dispose()
        {
            client?.Dispose();
            StartServer("stop");
            Run("mariadb", $"-h 127.0.0.1 -u miletia -pmiletia-ci -e \"DROP DATABASE IF EXISTS {database}\"");
            Directory.Delete(runDirectory, true);
        }
    }
}
