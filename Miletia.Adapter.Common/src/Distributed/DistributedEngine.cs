/*
 * Runs a single shared BitTorrent client that downloads and seeds files for the agent, using
 * tracker tiers, magnet links and local peer search. Start builds the client engine, applies the
 * agent's port, folder and speed limits, and deletes leftover .dfm files; the other calls need
 * that engine to exist. Each added torrent gets a manager that is registered with the engine,
 * tracked in torrentManagers and started with a hash check. When a download reaches Seeding, the
 * manager is stopped, the file is waited on until it can be opened, and the caller's callback gets
 * the first file's full path. Stop stops every tracked manager and disposes the engine, so a later
 * Start builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using Miletia.Adapter.Common.Utils;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.FileTransfer;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using MonoTorrent;
using MonoTorrent.BEncoding;
using MonoTorrent.Client;
using MonoTorrent.Client.Encryption;
using MonoTorrent.Common;

namespace Miletia.Adapter.Common.Distributed
{
    internal class DistributedEngine : IDistributedEngine
    {
        private const int PORT = 8080;

        private const string DISTRIBUTED_FILE_METADATA_PATH = "dfm_download";
        private const string DISTRIBUTED_FILE_METADATA_SEED_PATH = "dfm_seed";

		/// <summary>
		/// Double-checked locking: volatile keeps a half-built instance from being seen by a thread
		/// that skips the lock, and the second null test stops two racing threads from both
		/// constructing.
		/// </summary>
		private static volatile DistributedEngine instance;
        private static readonly object lockInstance = new object();

		public static DistributedEngine Instance
		{
			get
			{
				if (instance == null)
				{
					lock (lockInstance)
					{
						if (instance == null)
						{
							instance = new DistributedEngine();
						}
					}
				}

				return instance;
			}
		}

        /// <summary>
        /// Both folders sit beside the working directory, not inside it: with a working directory
        /// of /app/bin, DownloadPath is /app/dfm_download.
        /// </summary>
        public static string DownloadPath = Path.Combine(new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName, DISTRIBUTED_FILE_METADATA_PATH);
        public static string SeedPath = Path.Combine(new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName, DISTRIBUTED_FILE_METADATA_SEED_PATH);

        private readonly TorrentSettings torrentDefaults;
        private readonly EngineSettings engineSettings;
        private ClientEngine engine;
        private readonly IList<TorrentManager> torrentManagers;

        public bool Started { get; private set; }

        private readonly string fastResumeFile = Path.Combine(DownloadPath, "fastresume.data");
        private BEncodedDictionary fastResume;
        private FastResume _fastResume;

        private bool isDownloading;

        private int port;
        private string savePath;

        public string url { get; set; }

        private int globalDownloadSpeed, globalUploadSpeed, downloadSpeed, uploadSpeed;

        private static readonly object lockEngine = new object();

		/// <summary>
		/// Created lazily by AddManagerEvents and keyed by info hash, so a manager restarted with
		/// no callback can still reach the one given when it was first added.
		/// </summary>
		private Dictionary<InfoHash, DownloadFinished> backupEvents;

        public delegate void DownloadFinished(string filename);

        private DistributedEngine()
        {
            // DHT is turned off for these torrents, so peers come from trackers and local peer
            // search.
            torrentDefaults = new TorrentSettings(4, 50, 0, 0);

            torrentDefaults.UseDht = false;

            engineSettings = new EngineSettings();
            engineSettings.PreferEncryption = true;
            engineSettings.AllowedEncryption = EncryptionTypes.All;

            torrentManagers = new List<TorrentManager>();

            if (!Directory.Exists(DownloadPath))
                Directory.CreateDirectory(DownloadPath);

            if (!Directory.Exists(SeedPath))
                Directory.CreateDirectory(SeedPath);
        }

        /// <summary>
        /// Takes lockInstance, the same lock the singleton getter uses, so Start and Stop cannot
        /// interleave. The afterNetworkDown flag is not read here.
        /// </summary>
        public void Start(IAgentService agentService, string managerUrl, bool afterNetworkDown = false)
        {
            Logger.GetLogger(this).Info("Begin  Start DistributedEngine");

            lock (lockInstance)
            {
                if (!Started)
                {
                    if (engine == null)
                    {
                        // The engine is only built when null, so a Start after Stop, which nulls
                        // it, gets a new engine.
                        engine = new ClientEngine(engineSettings);
                        engine.LocalPeerSearchEnabled = true;
                    }

                    url = managerUrl;

                    Logger.GetLogger(this).Debug("DistributedEngine - UpdateConfiguration");

                    // Must run after the engine exists, because UpdateConfiguration rebinds its
                    // listen endpoint.
                    UpdateConfiguration((AgentConfiguration)agentService.AgentConfiguration);

                    Logger.GetLogger(this).Debug("DistributedEngine - CleanDistributedFileMetadata");

                    // Leftover .dfm files in DownloadPath are deleted on every real start; a
                    // repeat Start while already started skips this.
                    CleanDistributedFileMetadata(DownloadPath);

                    Logger.GetLogger(this).Debug("DistributedEngine - this.Started");

                    Started = true;
                }
            }

            Logger.GetLogger(this).Info("End Start DistributedEngine");
        }

        public void Stop()
        {
            lock (lockInstance)
            {
                if (Started)
                {
                    StopTorrentManagers();

                    // Managers are stopped and unregistered first so none is still running when
                    // the engine is disposed.
                    engine.Dispose();
                    engine = null;

                    Started = false;
                }
            }
        }

        /// <summary>
        /// Throws if called before Start, since engine is still null then. The limits are
        /// multiplied by 1024, so a configured 100 becomes 102400.
        /// </summary>
        public void UpdateConfiguration(AgentConfiguration configuration)
        {
            savePath = configuration.LocalFolderPath;

            port = configuration.FileTransferDistributedPort;
            engine.ChangeListenEndpoint(new IPEndPoint(IPAddress.Any, port));

            engine.Settings.GlobalMaxDownloadSpeed = configuration.FileTransferDistributedGlobalSpeedDownloadLimit * 1024;
            engine.Settings.GlobalMaxUploadSpeed = configuration.FileTransferDistributedGlobalSpeedUploadLimit * 1024;
        }

        /// <summary>
        /// Returns false only when the torrent could not be loaded; once loaded it returns true,
        /// whether a new manager was made, an existing one restarted, or a callback attached.
        /// </summary>
        public bool AddDistributedFile(string managerUrl, string storePath, string downloadPath, DownloadFinished downloadFinishedCallback, Uri uri)
        {
            bool returnValue = false;

            Torrent torrent = null;

            try
            {
                // Load fetches the torrent from uri and stores it at storePath; any exception is
                // logged and leaves torrent null.
                torrent = Torrent.Load(uri, storePath);
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
            }

            if (torrent != null)
            {
                // Passed by ref, so AddTier may replace the torrent object; everything after it,
                // including the info-hash lookups, uses the result.
                DistributedUtils.AddTier(ref torrent, managerUrl);

                if (!engine.Contains(torrent.InfoHash))
                {
                    CreateManager(downloadPath, downloadFinishedCallback, torrent);
                }
                else
                {
                    foreach (TorrentManager manager in engine.Torrents)
                    {
                        if (manager.InfoHash == torrent.InfoHash)
                        {
                            if (manager.State == TorrentState.Seeding)
                            {
                                // The path is built by plain string concatenation, so downloadPath
                                // must end with a directory separator for this check to find the
                                // file.
                                if (File.Exists(downloadPath + torrent.Name))
                                {
                                    // Already seeding with the file in place: the callback fires
                                    // at once, and no new manager or events are added.
                                    downloadFinishedCallback(manager.Torrent.Files[0].FullPath);
                                }
                                else
                                {
                                    // Seeding but the file is gone from downloadPath: the old
                                    // manager is stopped and removed, and a new one downloads the
                                    // file again.
                                    StopTorrentManager(manager);
                                    CreateManager(downloadPath, downloadFinishedCallback, torrent);
                                }
                            }
                            else
                            {
                                // Still downloading or hashing: another state handler is attached
                                // to the running manager, so the callback fires when it reaches
                                // Seeding.
                                AddManagerEvents(downloadFinishedCallback, manager);
                            }
                            break;
                        }
                    }
                }

                returnValue = true;
            }

            return returnValue;
        }

        private TorrentManager LoadMagnetLink(MagnetLink magnet)
        {
            // Files are saved to the configured savePath, while DownloadPath is passed as the
            // folder for the torrent metadata the magnet resolves to.
            var manager = new TorrentManager(magnet, savePath, new TorrentSettings (){ UseDht = false, EnablePeerExchange = true }, DownloadPath);

            AddTorrentManager(manager);

            return manager;
        }

        public void AddMagnetLink(IModelTransfer model, DownloadFinished downloadFinishedCallback)
        {
            // The link may arrive HTML-encoded, for example with &amp; between parameters, and is
            // decoded before parsing.
            var magnet = new MagnetLink(HttpUtility.HtmlDecode(model.Path));

            TorrentManager manager = LoadMagnetLink(magnet);

            if (manager != null)
            {
                if (downloadFinishedCallback != null)
                {
                    manager.TorrentStateChanged += (sender, args) =>
                    {
                        // Fires when the manager enters Seeding, i.e. once the download has
                        // completed.
                        if (args.NewState == TorrentState.Seeding)
                        {
                            downloadFinishedCallback(args.TorrentManager.Torrent.Files[0].FullPath);
                        }
                    };
                }

                // The manager was already registered in LoadMagnetLink; the Contains checks in
                // AddTorrentManager make this second call add nothing.
                AddTorrentManager(manager);
                StartTorrentManager(manager);
            }
        }

        public void AddMagnetLink(IModelTransfer model)
        {
            AddMagnetLink(model, null);
        }

		public void AddMagnetLink(string magnetUrl)
		{
			var model =
				new DownloadModel
				{
					Path = magnetUrl
				};

			AddMagnetLink(model);
		}

		/// <summary>
		/// Only files whose names end in .dfm are removed; a file that cannot be deleted is logged
		/// and the loop goes on to the rest.
		/// </summary>
		private void CleanDistributedFileMetadata(string filesPath)
        {
            Logger.GetLogger(this).Info("Begin CleanDistributedFileMetadata");

            string[] files = Directory.GetFiles(filesPath);

            Logger.GetLogger(this).Debug("Dfm founds: {0}", files.Length);

            foreach (string file in files)
            {
                Logger.GetLogger(this).Debug("Current file is: {0}", file);

                if (file.EndsWith(".dfm"))
                {
                    try
                    {
                        Logger.GetLogger(this).Debug("Before delete file: {0}", file);

                        File.Delete(file);

                        Logger.GetLogger(this).Debug("File deleted: {0}", file);
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(this).Error(e);
                    }
                }
            }

            Logger.GetLogger(this).Info("End CleanDistributedFileMetadata");
        }

        /// <summary>
        /// Every new manager uses the shared torrentDefaults and is hash-checked before it starts,
        /// so data already on disk is verified rather than fetched again.
        /// </summary>
        private void CreateManager(string downloadPath, DownloadFinished downloadFinishedCallback, Torrent torrent)
        {
            var manager = new TorrentManager(torrent, downloadPath, torrentDefaults);

            if (downloadFinishedCallback != null)
            {
                AddManagerEvents(downloadFinishedCallback, manager);
            }

            AddTorrentManager(manager);
            StartTorrentManager(manager);
        }

        /// <summary>
        /// Each call attaches new handlers, so a manager passed here twice raises the callback once
        /// per call when it reaches Seeding.
        /// </summary>
        private void AddManagerEvents(DownloadFinished downloadFinishedCallback, TorrentManager manager)
        {
			DownloadFinished newDownloadFinishedCallback;

			// Only the first callback registered for an info hash is stored. A null argument
			// picks up that stored callback, left from an earlier run.
			if (backupEvents == null)
				backupEvents = new Dictionary<InfoHash, DownloadFinished>();

			if (!backupEvents.ContainsKey(manager.InfoHash))
			{
				backupEvents.Add(
					manager.InfoHash,
					downloadFinishedCallback);
				 
				newDownloadFinishedCallback = downloadFinishedCallback;
			}
			else
				newDownloadFinishedCallback = downloadFinishedCallback ?? backupEvents[manager.InfoHash];
			
            manager.TorrentStateChanged += (sender, args) =>
            {
                // isDownloading is cleared on every state change and set again only when the new
                // state is Downloading.
                this.isDownloading = false;
                Logger.GetLogger(this).Debug("Manager old/new state: {0} / {1}", args.OldState, args.NewState);

                if (args.NewState == TorrentState.Seeding)
                {
                    string fileFullPath = args.TorrentManager.Torrent.Files[0].FullPath;

                    // The manager is stopped before the callback so the engine lets go of the
                    // file; StopTorrentManager also unregisters it and drops it from
                    // torrentManagers.
                    if (args.TorrentManager.State != TorrentState.Stopped && args.TorrentManager.State != TorrentState.Stopping)
                        StopTorrentManager(args.TorrentManager);
                    
                    // Blocks this event handler until the file can be opened, so the callback gets
                    // a file it can move or read.
                    WaitUntilFileIsUnlocked(fileFullPath);

		            if (newDownloadFinishedCallback != null)
					{
						Console.WriteLine("end of download, send callback to agent");
						newDownloadFinishedCallback(fileFullPath);

						// The stored callback is dropped once it has run, so a later add of the
						// same info hash stores a fresh one.
						backupEvents.Remove(args.TorrentManager.InfoHash);

						// The torrent file itself is deleted after completion, once it too can be
						// opened.
						if(File.Exists(args.TorrentManager.Torrent.TorrentPath))
						{
							WaitUntilFileIsUnlocked(args.TorrentManager.Torrent.TorrentPath);
							File.Delete(args.TorrentManager.Torrent.TorrentPath);
						}
					}					
				}
                else if (args.NewState == TorrentState.Downloading)
                    this.isDownloading = true;
            };

            engine.ConnectionManager.PeerMessageTransferred += ConnectionManager_PeerMessageTransferred;

            manager.PieceHashed += (o, e) =>
            {
                Logger.GetLogger(this).Debug("Piece Hashed: {0} - {1}", e.PieceIndex, e.HashPassed ? "Pass" : "Fail");
                Console.WriteLine("Piece Hashed: {0} - {1}", e.PieceIndex, e.HashPassed ? "Pass" : "Fail");
                
                Console.WriteLine("manager.State: {0}", manager.State);
                Logger.GetLogger(this).Debug("manager.State: {0}", manager.State);
                
                var currentPieceIndex = e.PieceIndex;
                var piecesCount = e.TorrentManager.Torrent.Pieces.Count;
                // Progress is index over piece count: piece 49 of 200 gives 24.5%. The last piece,
                // index 199, gives 99.5%, never 100.
                var totalHashProgress = ((double) currentPieceIndex) / ((double) piecesCount) * 100;
                
                Console.WriteLine("Total hash progress is: {0}%", totalHashProgress);
                Logger.GetLogger(this).Debug("Total hash progress is: {0}%", totalHashProgress);

                Console.WriteLine("Total download progress is: {0}%", manager.Progress);
                Logger.GetLogger(this).Debug("Total download progress is: {0}%", manager.Progress);
            };
        }

        void ConnectionManager_PeerMessageTransferred(object sender, PeerMessageEventArgs e)
        {

        }

        /// <summary>
        /// Polls every 2 seconds. At the 30th try, about a minute, it stops all torrents and
        /// recurses with the count carried over, so the recursive call counts on from 30. At 60,
        /// about two minutes in all, it stops the whole engine and returns.
        /// </summary>
        private void WaitUntilFileIsUnlocked(string fileFullPath, int cptTryRecur = 0)
        {
            int cptTry = cptTryRecur;

            while (FileIsLocked(fileFullPath))
            {
                Logger.GetLogger(this).Debug("Downloaded file is locked, wait until it is unlocked");
                Thread.Sleep(2000);
                ++cptTry;
                if(cptTry == 30)
                {
                    Logger.GetLogger(this).Debug("File is locked after 1 min of waiting, stop all torrents");
                    engine.StopAll();
                    WaitUntilFileIsUnlocked(fileFullPath, cptTry);
                }
                else if(cptTry == 60)
                {
                    Logger.GetLogger(this).Error("File is completely dead locked after 2 min, error may be raised at the move of the file, Dispose engine");
                    this.Stop();
                    return;
                }
            }
        }

        /// <summary>
        /// Runs under lockEngine. After Register the engine contains the manager, so the list is
        /// only added to when it does not already hold it, which keeps torrentManagers free of
        /// duplicates.
        /// </summary>
        private void AddTorrentManager(TorrentManager manager)
        {
            lock (lockEngine)
            {
                if (!engine.Contains(manager))
                    engine.Register(manager);
                if (!engine.Contains(manager) || !torrentManagers.Contains(manager))
                {
                    torrentManagers.Add(manager);
                }
            }
        }

        /// <summary>
        /// With afterNetworkDown set, each manager gets handlers with a null callback, which
        /// AddManagerEvents replaces with the one stored for its info hash.
        /// </summary>
        private void StartTorrentManagers(bool afterNetworkDown = false)
        {
            foreach (TorrentManager manager in torrentManagers)
            {
                if (afterNetworkDown)
                {
                    AddManagerEvents(null, manager);
                }
                StartTorrentManager(manager);
            }
        }

        /// <summary>
        /// The default hashCheck is true: HashCheck(true) checks the pieces on disk and then starts
        /// the manager. Any exception is logged and not rethrown, so callers cannot tell whether
        /// the start worked.
        /// </summary>
        private void StartTorrentManager(TorrentManager manager, bool hashCheck = true)
        {
            try
            {
                if (hashCheck)
                {
                    manager.HashCheck(true);
                }
                else
                {
                    manager.Start();
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error(e);
            }
        }

        private void StopTorrentManagers()
        {
            // The loop works on a copy because StopTorrentManager removes each manager from
            // torrentManagers. If one stop throws, the managers after it are left running.
            IList<TorrentManager> currentTorrentManagers = new List<TorrentManager>(torrentManagers);

			try
			{
				foreach (TorrentManager manager in currentTorrentManagers)
				{
					StopTorrentManager(manager);
				}
			}
			catch (Exception e)
			{
				Logger.GetLogger(this).Error(e);
			}
        }

        /// <summary>
        /// Blocks the caller, checking every 250 ms with no time limit, until the manager reports
        /// Stopped; only then is it unregistered and dropped from the list.
        /// </summary>
        private void StopTorrentManager(TorrentManager torrentManager)
        {
            torrentManager.Stop();

            while (torrentManager.State != TorrentState.Stopped)
                Thread.Sleep(250);

            engine.Unregister(torrentManager);

            torrentManagers.Remove(torrentManager);
        }

        /// <summary>
        /// Finds the manager by torrent name and stops only the first match. A magnet manager whose
        /// Torrent is still null is skipped.
        /// </summary>
        public void StopTorrent(IModelTransfer model)
        {
            if (model != null && engine != null)
            {
                IList<TorrentManager> currentTorrentManagers = new List<TorrentManager>(torrentManagers);
                foreach (TorrentManager manager in currentTorrentManagers)
                {
                    if (manager.Torrent != null && manager.Torrent.Name == model.Name)
                    {
                        StopTorrentManager(manager);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opening with OpenOrCreate creates the file if it does not exist. Any IOException, such
        /// as a sharing violation, counts as locked.
        /// </summary>
        private bool FileIsLocked(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate))
                {
                    return (!stream.CanWrite);
                }
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
