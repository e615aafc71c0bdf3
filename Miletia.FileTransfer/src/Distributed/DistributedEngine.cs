/*
 * Wraps an OctoTorrent ClientEngine in a lazily created, process-wide singleton that downloads and
 * seeds files described by torrent files or magnet links. Start builds the engine, applies the
 * agent configuration (listen port, save folder, global rate limits) and deletes leftover .dfm
 * files; Stop halts the tracked managers, stops the listener and disposes the engine. Adding a
 * file registers a TorrentManager both with the engine and in a local list, then starts it through
 * a hash check. A state-change handler reacts to Seeding by stopping the manager, waiting until
 * the file can be opened for writing and passing the first file's path to the caller's callback.
 * LockInstance guards Start and Stop, and LockEngine guards registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using OctoTorrent;
using OctoTorrent.BEncoding;
using OctoTorrent.Client;
using OctoTorrent.Client.Encryption;
using OctoTorrent.Common;
using Miletia.Common.Agent;
using Miletia.Common.FileTransfer;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.FileTransfer.Utils;
using Miletia.Toolkit.Logging;
using Torrent = OctoTorrent.Common.Torrent;
using TorrentState = OctoTorrent.Common.TorrentState;

namespace Miletia.FileTransfer.Distributed
{
    public class DistributedEngine : IDistributedEngine
    {
        private static readonly object LockInstance = new object();
        /// <summary>
        /// Resolved against the parent of the working directory, e.g. a working directory of
        /// C:\app\bin gives C:\app\dfm_download.
        /// </summary>
        public static readonly string DownloadPath = Path.Combine(new DirectoryInfo(Environment.CurrentDirectory).Parent?.FullName, "dfm_download");
        private static readonly string SeedPath = Path.Combine(new DirectoryInfo(Environment.CurrentDirectory).Parent?.FullName, "dfm_seed");
        private const int PORT = 8080;
        private const string DISTRIBUTED_FILE_METADATA_PATH = "dfm_download";
        private const string DISTRIBUTED_FILE_METADATA_SEED_PATH = "dfm_seed";
        private static readonly object LockEngine = new object();

        /// <summary>
        /// Volatile so that the unlocked first read in Instance sees a fully constructed object
        /// once another thread has published it.
        /// </summary>
        private static volatile DistributedEngine _instance;
        private readonly TorrentSettings _torrentDefaults;
        private readonly EngineSettings _engineSettings;
        private ClientEngine _engine;
        /// <summary>
        /// Mirrors the managers this class has registered with the engine; StopTorrentManager
        /// removes entries, and StartTorrentManagers and StopTorrent iterate it.
        /// </summary>
        private readonly IList<TorrentManager> _torrentManagers;
        private BEncodedDictionary bEncodeDictionary;
        private FastResume _fastResume;
        private bool _isDownloading;
        private int _port;
        private string _savePath;
        private int _globalDownloadSpeed;
        private int _globalUploadSpeed;
        private int _downloadSpeed;
        private int _uploadSpeed;
        /// <summary>
        /// Holds the first completion callback seen per info hash, so a later AddManagerEvents call
        /// with a null callback can still report completion; the entry is removed once that
        /// callback has run.
        /// </summary>
        private Dictionary<InfoHash, DownloadFinished> _backupEvents;
        public delegate void DownloadFinished(string filename);

        public bool Started { get; private set; }

        private string Url { get; set; }

        private readonly string _fastResumeFile = Path.Combine(DownloadPath, "fastresume.data");

        /// <summary>
        /// Double-checked locking: after creation the getter returns without taking LockInstance,
        /// and the second null check inside the lock stops two racing threads from both
        /// constructing.
        /// </summary>
        public static DistributedEngine Instance
        {
            get
            {
                if (_instance != null) return _instance;
                lock (LockInstance)
                {
                    if (_instance == null)
                    {
                        _instance = new DistributedEngine();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Only prepares settings and the two working folders; the ClientEngine itself is created
        /// in Start, so methods that use _engine need Start first.
        /// </summary>
        private DistributedEngine()
        {
            _torrentDefaults = new TorrentSettings(4, 50, 0, 0) { UseDht = false };
            _engineSettings = new EngineSettings("", 52138, 150, 5, 0, 0, EncryptionTypes.All)
            {
                PreferEncryption = true,
                AllowedEncryption = EncryptionTypes.All
            };
            _torrentManagers = new List<TorrentManager>();

            if (!Directory.Exists(DownloadPath))
                Directory.CreateDirectory(DownloadPath);
            if (!Directory.Exists(SeedPath))
                Directory.CreateDirectory(SeedPath);
        }

        /// <summary>
        /// Does nothing while already started. The engine is created only when _engine is null,
        /// which holds on first use and after Stop; UpdateConfiguration must run after that because
        /// it dereferences _engine.
        /// </summary>
        public void Start(IAgentService agentService, string managerUrl, bool afterNetworkDown = false)
        {
            Logger.GetLogger(this).Info("Begin  Start DistributedEngine");

            lock (LockInstance)
            {
                if (!Started)
                {
                    if (_engine == null)
                        _engine = new ClientEngine(_engineSettings)
                        {
                            LocalPeerSearchEnabled = false
                        };

                    Url = managerUrl;

                    Logger.GetLogger(this).Debug("DistributedEngine - UpdateConfiguration");
                    UpdateConfiguration((AgentConfiguration)agentService.AgentConfiguration);

                    Logger.GetLogger(this).Debug("DistributedEngine - CleanDistributedFileMetadata");
                    CleanDistributedFileMetadata(DownloadPath);

                    Logger.GetLogger(this).Debug("DistributedEngine - this.Started");
                    Started = true;
                }
            }

            Logger.GetLogger(this).Info("End Start DistributedEngine");
        }

        /// <summary>
        /// Order matters: managers are stopped and unregistered first, each blocking until Stopped,
        /// then the listener is stopped and the engine disposed. Clearing _engine makes the next
        /// Start build a fresh engine.
        /// </summary>
        public void Stop()
        {
            lock (LockInstance)
            {
                if (!Started)
                {
                    return;
                }

                StopTorrentManagers();
                if (_engine?.Listener != null && _engine.Listener.Status == ListenerStatus.Listening)
                    _engine.Listener.Stop();

                if (_engine != null)
                {
                    _engine.Dispose();
                    _engine = null;
                }
                Started = false;
            }
        }

        /// <summary>
        /// _savePath is later used as the save folder for magnet links. The configured limits are
        /// multiplied by 1024, so a configured 500 becomes 512000 in the engine settings.
        /// </summary>
        public void UpdateConfiguration(AgentConfiguration configuration)
        {
            _savePath = configuration.LocalFolderPath;
            _port = configuration.FileTransferDistributedPort;
            _engine.ChangeListenEndpoint(new IPEndPoint(IPAddress.Any, _port));
            _engine.Settings.GlobalMaxDownloadSpeed = configuration.FileTransferDistributedGlobalSpeedDownloadLimit * 1024;
            _engine.Settings.GlobalMaxUploadSpeed = configuration.FileTransferDistributedGlobalSpeedUploadLimit * 1024;
        }


        /// <summary>
        /// Returns false only when the torrent cannot be loaded; every other path returns true. A
        /// known info hash reuses the existing manager: if it is seeding and the file already
        /// exists, the callback runs immediately; if it is seeding but the file is missing, the
        /// manager is replaced; in any other state another completion handler is attached.
        /// </summary>
        public bool AddDistributedFile(
            string managerUrl,
            string storePath,
            string downloadPath,
            DownloadFinished downloadFinishedCallback,
            Uri uri)
        {
            Torrent torrent = null;
            try
            {
                torrent = Torrent.Load(uri, storePath);
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("Error while adding distributed file", e);
            }

            if (torrent is null)
            {
                return false;
            }

            // The manager URL is added as a tracker tier before the engine lookup and before any
            // manager is built from this torrent.
            DistributedUtils.AddTier(ref torrent, managerUrl);

            if (!_engine.Contains(torrent.InfoHash))
            {
                CreateManager(downloadPath, downloadFinishedCallback, torrent);
            }
            else
            {
                foreach (var manager in _engine.Torrents)
                {
                    if (manager.InfoHash != torrent.InfoHash) continue;
                    if (manager.State == TorrentState.Seeding)
                    {
                        // Plain string concatenation, so downloadPath must end with a directory
                        // separator for this check to find the file.
                        if (File.Exists(downloadPath + torrent.Name))
                        {
                            downloadFinishedCallback.Invoke(manager.Torrent.Files[0].FullPath);
                            break;
                        }
                        StopTorrentManager(manager);
                        CreateManager(downloadPath, downloadFinishedCallback, torrent);
                        break;
                    }

                    AddManagerEvents(downloadFinishedCallback, manager);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Saves into the configured folder, keeps torrent metadata in DownloadPath, disables DHT
        /// and enables peer exchange; the manager is registered before it is returned.
        /// </summary>
        private TorrentManager LoadMagnetLink(MagnetLink magnet)
        {
            TorrentManager manager = new TorrentManager(magnet, _savePath, new TorrentSettings
            {
                UseDht = false,
                EnablePeerExchange = true
            }, DownloadPath);
            AddTorrentManager(manager);
            return manager;
        }

        /// <summary>
        /// HtmlDecode turns entity-escaped URIs back into plain ones, e.g. "&amp;amp;" between
        /// parameters becomes "&amp;". The callback here is a bare handler: it does not stop the
        /// manager or use _backupEvents as AddManagerEvents does.
        /// </summary>
        public void AddMagnetLink(IModelTransfer model, DownloadFinished downloadFinishedCallback = null)
        {
            MagnetLink magnet = new MagnetLink(HttpUtility.HtmlDecode(model.Path));
            TorrentManager manager = LoadMagnetLink(magnet);
            if (manager is null) return;
            if (downloadFinishedCallback != null)
            {
                // This fires on entering Seeding, i.e. once the download has completed.
                manager.TorrentStateChanged += (sender, args) =>
                {
                    if (args.NewState == TorrentState.Seeding)
                    {
                        downloadFinishedCallback.Invoke(args.TorrentManager.Torrent.Files[0].FullPath);
                    }
                };
            }

            // The manager was already registered in LoadMagnetLink; it is only registered here if
            // the engine does not hold it.
            if (!_engine.Contains(manager)) AddTorrentManager(manager);
            // Starts through a hash check with autostart, as for torrent files.
            StartTorrentManager(manager);
        }

        /// <summary>
        /// Wraps the URL in a DownloadModel and passes no callback, so completion is not reported.
        /// </summary>
        public void AddMagnetLink(string magnetUrl)
        {
            var model = new DownloadModel
            {
                Path = magnetUrl
            };
            AddMagnetLink(model);
        }

        /// <summary>
        /// Only the top level of the folder is scanned, and only names ending in ".dfm" are
        /// deleted; a file that fails to delete is logged and the loop moves on.
        /// </summary>
        private void CleanDistributedFileMetadata(string filesPath)
        {
            Logger.GetLogger(this).Info("Begin CleanDistributedFileMetadata");
            string[] filesEntries = Directory.GetFiles(filesPath);
            Logger.GetLogger(this).Debug("Dfm founds: {0}", filesEntries.Length);
            foreach (var fileName in filesEntries)
            {
                Logger.GetLogger(this).Debug("Current file is: {0}", fileName);
                if (!fileName.EndsWith(".dfm")) continue;
                try
                {
                    Logger.GetLogger(this).Debug("Before delete file: {0}", fileName);
                    File.Delete(fileName);
                    Logger.GetLogger(this).Debug("File deleted: {0}", fileName);
                }
                catch (Exception e)
                {
                    Logger.GetLogger(this).Error("Error while deleting distributed file metadata", e);
                }
            }
            Logger.GetLogger(this).Info("End CleanDistributedFileMetadata");
        }

        /// <summary>
        /// Handlers are attached before registration and start, so no state transition is missed.
        /// </summary>
        private void CreateManager(string downloadPath, DownloadFinished downloadFinishedCallback, Torrent torrent)
        {
            var manager = new TorrentManager(torrent, downloadPath, _torrentDefaults);

            if (downloadFinishedCallback != null)
            {
                AddManagerEvents(downloadFinishedCallback, manager);
            }

            AddTorrentManager(manager);
            StartTorrentManager(manager);
        }

        /// <summary>
        /// newDownloadFinishedCallback is captured once per call, so each handler keeps the
        /// callback chosen at the moment it was attached.
        /// </summary>
        private void AddManagerEvents(DownloadFinished downloadFinishedCallback, TorrentManager manager)
        {
            DownloadFinished newDownloadFinishedCallback;
            if (_backupEvents == null)
            {
                _backupEvents = new Dictionary<InfoHash, DownloadFinished>();
            }

            if (!_backupEvents.ContainsKey(manager.InfoHash))
            {
                _backupEvents.Add(manager.InfoHash, downloadFinishedCallback);
                newDownloadFinishedCallback = downloadFinishedCallback;
            }
            else
            {
                newDownloadFinishedCallback = downloadFinishedCallback ?? _backupEvents[manager.InfoHash];
            }

            // Every call adds another handler to the same manager, so re-adding one file makes the
            // callback fire once per handler. The first callback stored for an info hash is reused
            // by later calls that pass no callback, until the entry is removed on completion.
            manager.TorrentStateChanged += (sender, args) =>
            {
                // Reset on every transition; it is set back to true only when the new state is
                // Downloading.
                _isDownloading = false;
                
                Logger.GetLogger(this).Debug("Manager old/new state: {0} / {1}", args.OldState, args.NewState);
                if (args.NewState == TorrentState.Seeding)
                {
                    var fileFullPath = args.TorrentManager.Torrent.Files[0].FullPath;

                    // The manager is stopped and unregistered before the file-lock wait begins.
                    if (args.TorrentManager.State != TorrentState.Stopped
                        && args.TorrentManager.State != TorrentState.Stopping)
                        StopTorrentManager(args.TorrentManager);

                    WaitUntilFileIsUnlocked(fileFullPath);

                    // With no callback the handler returns here, leaving any _backupEvents entry
                    // and the torrent file in place.
                    if (newDownloadFinishedCallback == null) return;

                    Console.WriteLine("end of download, send callback to agent");
                    newDownloadFinishedCallback.Invoke(fileFullPath);
                    _backupEvents.Remove(args.TorrentManager.InfoHash);

                    // The torrent file is deleted only after the callback has run, and only once
                    // it can be opened for writing.
                    if (!File.Exists(args.TorrentManager.Torrent.TorrentPath)) return;

                    WaitUntilFileIsUnlocked(args.TorrentManager.Torrent.TorrentPath);
                    File.Delete(args.TorrentManager.Torrent.TorrentPath);
                }
                else if (args.NewState == TorrentState.Downloading)
                {
                    _isDownloading = true;
                }
            };

            _engine.ConnectionManager.PeerMessageTransferred += (ConnectionManager_PeerMessageTransferred);
            
            manager.PieceHashed += (o, e) =>
            {
                Logger.GetLogger(this).Debug("Piece Hashed: {0} - {1}", e.PieceIndex, e.HashPassed ? "Pass" : "Fail");
                Console.WriteLine("Piece Hashed: {0} - {1}", e.PieceIndex, e.HashPassed ? "Pass" : "Fail");

                Console.WriteLine("manager.State: {0}", manager.State);
                Logger.GetLogger(this).Debug("manager.State: {0}", manager.State);

                // The index is zero-based, so with 100 pieces, piece 24 reports 24% and the last
                // piece reports 99%.
                var piecesHashed = e.PieceIndex;
                var totalPiecesCount = e.TorrentManager.Torrent.Pieces.Count;
                var totalHashProgress = piecesHashed / (double)totalPiecesCount * 100;

                Console.WriteLine("Total hash progress is: {0}%", totalHashProgress);
                Logger.GetLogger(this).Debug("Total hash progress is: {0}%", totalHashProgress);

                Console.WriteLine("Total download progress is: {0}%", manager.Progress);
                Logger.GetLogger(this).Debug("Total download progress is: {0}%", manager.Progress);
            };
        }

        private static void ConnectionManager_PeerMessageTransferred(object sender, PeerMessageEventArgs e)
        {
        }

        /// <summary>
        /// Polls every 2 s. After 30 failed checks (about 60 s) it stops all torrents and continues
        /// counting in a nested call; when that count reaches 60 (about 120 s) it calls Stop, which
        /// disposes the engine, and returns.
        /// </summary>
        private void WaitUntilFileIsUnlocked(string fileFullPath, int previousTries = 0)
        {
            int tries = previousTries;
            while (FileIsLocked(fileFullPath))
            {
                Logger.GetLogger(this).Debug("Downloaded file is locked, wait until it is unlocked");
                Thread.Sleep(2000);

                tries++;
                if (tries == 30)
                {
                    Logger.GetLogger(this).Debug("File is locked after 1 min of waiting, stop all torrents");
                    _engine.StopAll();
                    WaitUntilFileIsUnlocked(fileFullPath, tries);
                }
                else if (tries == 60)
                {
                    Logger.GetLogger(this).Error("File is completely dead locked after 2 min, error may be raised at the move of the file, Dispose engine");
                    Stop();
                    return;
                }
            }
        }

        /// <summary>
        /// After Register the engine contains the manager, so the condition in effect adds it to
        /// the local list only when the list lacks it, which keeps the list free of duplicates.
        /// </summary>
        private void AddTorrentManager(TorrentManager manager)
        {
            lock (LockEngine)
            {
                _engine.Register(manager);
                if (!_engine.Contains(manager) || !_torrentManagers.Contains(manager))
                {
                    _torrentManagers.Add(manager);
                }
            }
        }

        /// <summary>
        /// With afterNetworkDown, handlers are reattached with a null callback, so AddManagerEvents
        /// falls back to the callback stored in _backupEvents for each info hash.
        /// </summary>
        private void StartTorrentManagers(bool afterNetworkDown = false)
        {
            foreach (var manager in _torrentManagers)
            {
                if (afterNetworkDown) AddManagerEvents(null, manager);
                StartTorrentManager(manager);
            }
        }

        /// <summary>
        /// HashCheck(true) verifies existing data and then starts the manager automatically; any
        /// exception is logged and swallowed, so callers get no failure signal.
        /// </summary>
        private void StartTorrentManager(TorrentManager manager, bool hashCheck = true)
        {
            try
            {
                if (hashCheck) manager.HashCheck(true);
                else manager.Start();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("Error while starting torrent manager", e);
            }
        }

        /// <summary>
        /// Iterates over a copy because StopTorrentManager removes each manager from
        /// _torrentManagers. An exception ends the loop, and later managers in the copy are not
        /// stopped.
        /// </summary>
        private void StopTorrentManagers()
        {
            IList<TorrentManager> managers = new List<TorrentManager>(_torrentManagers);

            try
            {
                foreach (var manager in managers)
                {
                    StopTorrentManager(manager);
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("Error while stopping torrent manager", e);
            }
        }

        /// <summary>
        /// Blocks the calling thread, polling every 250 ms with no timeout, until the manager
        /// reports Stopped, then removes it from both the engine and the local list.
        /// </summary>
        private void StopTorrentManager(TorrentManager torrentManager)
        {
            torrentManager.Stop();

            while (torrentManager.State != TorrentState.Stopped)
            {
                Thread.Sleep(250);
            }

            _engine.Unregister(torrentManager);
            _torrentManagers.Remove(torrentManager);
        }

        /// <summary>
        /// Matches on torrent name and stops only the first match. Managers whose metadata is not
        /// loaded yet, such as magnet links still fetching it, have a null Torrent and are skipped.
        /// </summary>
        public void StopTorrent(IModelTransfer model)
        {
            if (model is null || _engine is null) return;
            var managers = new List<TorrentManager>(_torrentManagers);
            foreach (var manager in managers)
            {
                if (manager.Torrent == null || manager.Torrent.Name != model.Name) continue;
                StopTorrentManager(manager);
                break; 
            }
        }

        /// <summary>
        /// OpenOrCreate creates an empty file when none exists. The path counts as locked when
        /// opening throws an IOException or the stream is not writable.
        /// </summary>
        private static bool FileIsLocked(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.OpenOrCreate))
                {
                    return !stream.CanWrite;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
