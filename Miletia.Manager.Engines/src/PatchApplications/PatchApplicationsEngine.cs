using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Miletia.BaseConfiguration;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.Inventory;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Web.Manager;

namespace Miletia.Manager.Engines.PatchApplications
{
    /// <summary>
    /// Synchronizes applications with the local winget API, processing applications
    /// directly from the Dictionary in memory rather than relying on intermediate lists
    /// </summary>
    public class PatchApplicationsEngine
    {
        /// <summary>
        /// Immutable normalization result cached once per application and reused by both the
        /// bulk lookup pass and the per-application processing pass.
        /// </summary>
        private struct NormalizedKey
        {
            public readonly string Name;
            public readonly string Publisher;

            public NormalizedKey(string name, string publisher)
            {
                Name = name;
                Publisher = publisher;
            }
        }

        /// <summary>
        /// Number of package searches sent per bulk request
        /// </summary>
        private const int ApiBulkBatchSize = 200;

        /// <summary>
        /// Timeout (milliseconds) of a bulk request
        /// </summary>
        private const int BulkTimeout = 60000;

        /// <summary>
        /// Singleton instance declared at class level so it can be accessed from static methods
        /// </summary>
        private static PatchApplicationsEngine _instance;
        
        /// <summary>
        /// Data access factory for database operations
        /// </summary>
        private readonly DaoFactory _daoFactory;
        
        /// <summary>
        /// Logger implementation for this class
        /// </summary>
        private readonly ILogger _logger;
        
        /// <summary>
        /// Thread responsible for running the synchronization process in the background
        /// </summary>
        public Thread syncThread;

        /// <summary>
        /// Initializes the applications sync engine
        /// </summary>
        /// <param name="logger">Logger instance to track engine activity</param>
        public static void Initialize(ILogger logger)
        {
            try
            {
                // Only the first call constructs the engine, which starts the sync thread; a
                // constructor failure is logged and Instance stays unset.
                Instance = LazyInitializer.EnsureInitialized(ref _instance, () => new PatchApplicationsEngine(logger));
            }
            catch (Exception ex)
            {
                logger.Error("Unable to initialize the patch applications engine", ex);
            }
        }

        /// <summary>
        /// Gets the singleton instance of the PatchApplicationsEngine
        /// </summary>
        public static PatchApplicationsEngine Instance { get; private set; }

        private static bool _eventSubscribed = false;
        private readonly CancellationTokenSource _cts;
        private PatchApplicationsEngine(ILogger logger)
        {
            _logger = logger ?? Logger.GetLogger(this, "PatchApplications");
            _daoFactory = new DaoFactory();
            _cts = new CancellationTokenSource();

            StartSync();

            // The static flag keeps the handler from being attached twice if another instance is
            // ever built.
            if (!_eventSubscribed)
            {
                GlobalApplicationDaoHelper.NewGlobalApplicationAdded += ProcessSingleApplication;
                _eventSubscribed = true;
            }
        }

        /// <summary>
        /// Starts the background synchronization thread if it's not already running
        /// </summary>
        private void StartSync()
        {
            if (syncThread == null || !syncThread.IsAlive)
            {
                // A thread that has already run cannot be restarted, so a new one is created
                // whenever the previous one is not alive.
                syncThread = new Thread(() => Sync(_cts.Token))
                {
                    Name = "PatchApplications_Sync"
                };
            }

            if (!syncThread.IsAlive)
            {
                syncThread.Start();
            }
        }

        /// <summary>
        /// Main synchronization method that processes applications with package information
        /// </summary>
        /// <param name="token">Token for cooperative cancellation</param>
        private void Sync(CancellationToken token)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            _logger.Info("Starting to sync applications with Winget API");

            IList<ApplicationGlobalPoco> allWindowsApplications = null;

            try
            {
                DaoHelper.InitializeHelper();
                // The whole batch pass runs in one transaction; if it throws, Commit is skipped
                // and the exception is logged on the sync thread.
                var daoTransaction = _daoFactory.CreateDaoTransaction();
                var daoInventoryMulti = _daoFactory.Create<DaoInventoryMulti>(daoTransaction);
                daoTransaction.OpenSession(false);
                daoTransaction.Begin(false);

                allWindowsApplications = daoInventoryMulti.GetAllWindowsApplicationsExceptStore();

                ProcessApplications(allWindowsApplications, daoInventoryMulti);

                daoTransaction.Commit();
                daoTransaction.CloseSession();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                stopwatch.Stop();
                Console.WriteLine($"Sync execution time: {stopwatch.Elapsed.TotalSeconds:F2} seconds");
                // The count is null-safe because the load itself may be what failed.
                _logger.Info($"Finished to sync applications with Winget API. Execution time: {stopwatch.Elapsed.TotalSeconds:F2} seconds for {allWindowsApplications?.Count} Windows applications");
            }
        }

        private ApplicationGlobalPoco ProcessSingleApplication(ApplicationGlobalPoco application)
        {
            var packageSearch = new PackageSearch
            {
                PackageName = Normalize(application.Name),
                Publisher = Normalize(application.Publisher),
                ApplicationId = application.Id,
                InstalledVersion = application.Version
            };

            // Single lookups use a 10 s timeout; the bulk pass uses BulkTimeout. A failed or empty
            // call leaves the previous package fields untouched.
            var packages = CallApi<PackageMinimalInfo>(GetApiHost() + "/search/package/light", packageSearch, 10000);
            if (packages != null)
            {
                application.WingetAvailableVersion = packages.PackageVersion;
                application.WingetAvailablePackageName = packages.PackageIdentifier;
                application.WingetAvailableUpdate = ComputeUpdateStatus(application.WingetAvailableVersion, application.Version);

                Console.WriteLine($"Found package {application.WingetAvailablePackageName} ({application.WingetAvailableVersion})");
            }

            // Without a package identifier no status can be trusted, even one computed from a
            // version.
            if (string.IsNullOrWhiteSpace(application.WingetAvailablePackageName))
            {
                application.WingetAvailableUpdate = WingetUpdateStatus.NoPackageFound;
            }
            return application;
        }


        /// <summary>
        /// Processes all windows applications and enriches them with package information
        /// from the winget API
        /// </summary>
        /// <param name="applications">Windows applications to process</param>
        /// <param name="daoInventoryMulti">DAO for inventory operations</param>
        private void ProcessApplications(IList<ApplicationGlobalPoco> applications, DaoInventoryMulti daoInventoryMulti)
        {
            // Normalize each application once: these strings are used both to build the bulk
            // lookup request and to build the per-application cache key below.
            var normalizedCache = applications.ToDictionary(
                x => x,
                x => new NormalizedKey(Normalize(x.Name), Normalize(x.Publisher)));

            // Non-normalized versions (free text) are cleared straight away and excluded
            // from the bulk lookup (they would just produce Unknown results anyway)
            foreach (var application in applications)
            {
                // Only applications whose status changes are written, so repeated runs cause no
                // needless updates.
                if (!IsVersionNormalized(application.Version) && application.WingetAvailableUpdate != WingetUpdateStatus.NoPackageFound)
                {
                    application.WingetAvailableUpdate = WingetUpdateStatus.NoPackageFound;
                    daoInventoryMulti.Update(application);
                }
            }

            // Group in memory before the API call: applications sharing the same
            // (name, publisher, version) are resolved by a single lookup
            var searches = applications
                .Where(x => !string.IsNullOrWhiteSpace(x.Publisher)
                            && !string.IsNullOrWhiteSpace(x.Name)
                            && IsVersionNormalized(x.Version))
                .GroupBy(x => new
                {
                    Name = normalizedCache[x].Name,
                    Publisher = normalizedCache[x].Publisher,
                    x.Version
                })
                .Select(g => new PackageSearch
                {
                    PackageName = g.Key.Name,
                    Publisher = g.Key.Publisher,
                    InstalledVersion = g.Key.Version
                })
                .ToList();

            // Nothing to send: the earlier Unknown writes still stand and no API call is made.
            if (searches.Count == 0)
            {
                return;
            }

            // Ceiling division; for example 450 searches give (450 + 199) / 200 = 3 batches of
            // 200, 200 and 50.
            var totalBatches = (searches.Count + ApiBulkBatchSize - 1) / ApiBulkBatchSize;
            var allPackages = new List<PackageMinimalInfo>();
            var apiHost = GetApiHost();

            for (var i = 0; i < searches.Count; i += ApiBulkBatchSize)
            {
                var batchNumber = i / ApiBulkBatchSize + 1;
                var batch = searches.Skip(i).Take(ApiBulkBatchSize).ToList();
                var batchStopwatch = System.Diagnostics.Stopwatch.StartNew();

                // A failed batch returns null and is skipped, so the other batches still apply;
                // applications in that batch simply find no match.
                var batchResult = CallApi<List<PackageMinimalInfo>>(apiHost + "/search/packages/bulk", batch, BulkTimeout);

                batchStopwatch.Stop();
                _logger.Info($"Winget bulk batch {batchNumber}/{totalBatches} completed in {batchStopwatch.Elapsed.TotalSeconds:F2}s for {batch.Count} requested packages");

                if (batchResult != null && batchResult.Count > 0)
                {
                    allPackages.AddRange(batchResult);
                }
            }

            // Unmatched or failed results are tolerated
            var resultLookup = allPackages
                .GroupBy(x => x.PackageName + "|" + x.Publisher + "|" + x.InstalledVersion)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var application in applications)
            {
                // This is true only when a status other than Unknown exists but there is no
                // package name; only that state is reset to Unknown on a miss.
                var wasAssociated = string.IsNullOrWhiteSpace(application.WingetAvailablePackageName)
                                    && application.WingetAvailableUpdate != WingetUpdateStatus.NoPackageFound;

                if (string.IsNullOrWhiteSpace(application.Publisher)
                    || string.IsNullOrWhiteSpace(application.Name))
                {
                    if (wasAssociated)
                    {
                        application.WingetAvailableUpdate = WingetUpdateStatus.NoPackageFound;
                        daoInventoryMulti.Update(application);
                    }
                    continue;
                }

                var normalizedApplication = normalizedCache[application];
                // This relies on the API echoing back the normalized name and publisher and the
                // raw version exactly as they were sent.
                var key = normalizedApplication.Name + "|" + normalizedApplication.Publisher + "|" + application.Version;
                if (!resultLookup.TryGetValue(key, out var packages))
                {
                    if (wasAssociated)
                    {
                        application.WingetAvailableUpdate = WingetUpdateStatus.NoPackageFound;
                        daoInventoryMulti.Update(application);
                    }
                    continue;
                }
                application.WingetAvailableVersion = packages.PackageVersion;
                application.WingetAvailablePackageName = packages.PackageIdentifier;
                application.WingetAvailableUpdate = ComputeUpdateStatus(application.WingetAvailableVersion, application.Version);

                // A match with no identifier is still saved, but as Unknown.
                if (string.IsNullOrWhiteSpace(application.WingetAvailablePackageName))
                {
                    application.WingetAvailableUpdate = WingetUpdateStatus.NoPackageFound;
                }

                daoInventoryMulti.Update(application);
                _logger.Debug($"Found package {application.WingetAvailablePackageName} ({application.WingetAvailableVersion})");
            }
        }

        /// <summary>
        /// Retrieves the API host URL from application settings
        /// </summary>
        /// <returns>The configured API host URL</returns>
        private string GetApiHost()
        {
            return ConfigurationManager.AppSettings["WingetApiUrl"];
        }

        /// <summary>
        /// Determines whether the version is normalized (a dot-separated series of numbers)
        /// </summary>
        /// <param name="version">The version string to evaluate</param>
        /// <returns>True when the version is considered normalized</returns>
        private bool IsVersionNormalized(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            // The 100 ms timeout bounds regex time; a timeout throws RegexMatchTimeoutException.
            // Accepted: "1", "10.0.2"; rejected: "1.0-beta", "v2".
            return Regex.IsMatch(version.Trim(), @"^\d+(\.\d+)*$", RegexOptions.None, TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// Compares the winget available version against the installed version
        /// </summary>
        /// <param name="availableVersion">Version reported by the winget catalog</param>
        /// <param name="currentVersion">Version currently installed on the endpoint</param>
        /// <returns>The update status for the application</returns>
        private WingetUpdateStatus ComputeUpdateStatus(string availableVersion, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(availableVersion) || string.IsNullOrWhiteSpace(currentVersion))
            {
                return WingetUpdateStatus.NoPackageFound;
            }

            try
            {
                // System.Version accepts two to four numeric parts. A single part such as "5" gets
                // ".0" appended; a five-part version throws, and the ordinal fallback then compares
                // text, so "10" sorts below "9".
                var available = new Version(availableVersion.Contains(".") ? availableVersion : availableVersion + ".0");
                var current = new Version(currentVersion.Contains(".") ? currentVersion : currentVersion + ".0");
                return available > current ? WingetUpdateStatus.UpdateAvailable : WingetUpdateStatus.UpToDate;
            }
            catch
            {
                // Fall back to an ordinal comparison when the versions cannot be parsed
                return string.Compare(availableVersion, currentVersion, StringComparison.Ordinal) > 0
                    ? WingetUpdateStatus.UpdateAvailable
                    : WingetUpdateStatus.UpToDate;
            }
        }

        /// <summary>
        /// Makes an HTTP POST request to the winget API
        /// </summary>
        /// <typeparam name="T">Expected response type</typeparam>
        /// <param name="url">The URL to make the request to</param>
        /// <param name="payload">The data to send in the request body</param>
        /// <param name="timeout">Request timeout (milliseconds), varies with the endpoint used</param>
        /// <returns>The deserialized response or default value on failure</returns>
        private T CallApi<T>(string url, object payload, int timeout)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = timeout;
                httpWebRequest.ReadWriteTimeout = timeout;
                // Each call opens a fresh connection and does not reuse it.
                httpWebRequest.KeepAlive = false;

                var postData = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(postData);
                }

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream() ?? throw new InvalidOperationException()))
                {
                    var result = streamReader.ReadToEnd();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result);
                }
            }
            catch (WebException wex)
            {
                // Only WebException is caught. Serialization or deserialization errors propagate
                // to the caller.
                string errorResponse = string.Empty;
                if (wex.Response != null)
                {
                    var errorStream = wex.Response.GetResponseStream();
                    if (errorStream != null)
                    {
                        using (var reader = new StreamReader(errorStream))
                        {
                            errorResponse = reader.ReadToEnd();
                        }
                    }
                }
                _logger?.Warn($"API call failed: {wex.Status} - {wex.Message} - {errorResponse}");
            }
            return default;
        }

        /// <summary>
        /// Normalizes text for consistent matching
        /// </summary>
        /// <param name="data">The text to normalize</param>
        /// <returns>Normalized text with consistent formatting</returns>
        private string Normalize(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return "";
            }

            data = data.ToLowerInvariant();
            // Bracketed text and dotted version numbers are stripped, so "Foo (x64) 2.1.3" and
            // "Foo" both become "foo".
            data = Regex.Replace(data, @"\([^)]*\)", "", RegexOptions.None, TimeSpan.FromMilliseconds(100));
            data = Regex.Replace(data, @"\b\d+(\.\d+)+\b", "", RegexOptions.None, TimeSpan.FromMilliseconds(100));
            // Every character except lowercase letters, digits, hyphen, space and plus becomes a
            // space; whitespace runs then collapse to one space.
            data = Regex.Replace(data, @"[^a-z0-9\- +]", " ", RegexOptions.None, TimeSpan.FromMilliseconds(100));
            data = Regex.Replace(data, @"\s+", " ", RegexOptions.None, TimeSpan.FromMilliseconds(100)).Trim();
            return data;
        }
        /// <summary>
        /// Stops the engine
        /// </summary>
        public static void Stop()
        {
            if (_instance != null)
            {
                // Cancelling only sets the token. Sync never checks it, so Join waits for the
                // current pass to finish.
                _instance._cts.Cancel();

                if (_instance.syncThread != null && _instance.syncThread.IsAlive)
                {
                    _instance.syncThread.Join();
                }

                _instance._cts.Dispose();
            }
        }
    }
}
