using System;
using Miletia.Adapter.Common.Distributed;
using Miletia.Common.Models;

namespace Miletia.Adapter.Common.Download.TorrentManager
{
    /// <summary>
    /// Front of the distributed engine for the "dist" and magnet downloaders.
    /// </summary>
    public class TorrentManager
    {
        /// <summary>
        /// Called with the path of the downloaded file once a torrent has ended.
        /// </summary>
        public delegate void TorrentEndedListener(string target);

        /// <summary>
        /// Folder where the .torrent files fetched from the manager are kept.
        /// </summary>
        public static readonly string TORRENT_TEMP_FOLDER_DEFAULT = DistributedEngine.DownloadPath;

        private static readonly TorrentManager instance = new TorrentManager();

        public static TorrentManager GetInstance()
        {
            return instance;
        }

        public bool engineStarted()
        {
            return DistributedEngine.Instance.Started;
        }

        public bool downloadTorrent(string managerUrl, string torrentPath, string savePath, TorrentEndedListener listener, Uri uri)
        {
            return DistributedEngine.Instance.AddDistributedFile(managerUrl, torrentPath, savePath, target => listener(target), uri);
        }

        public void downloadMagnet(IModelTransfer model, TorrentEndedListener listener)
        {
            DistributedEngine.Instance.AddMagnetLink(model, target => listener(target));
        }

        public void removeTorrentFile(IModelTransfer model)
        {
            DistributedEngine.Instance.StopTorrent(model);
        }

        public void Stop()
        {
            DistributedEngine.Instance.Stop();
        }
    }
}
