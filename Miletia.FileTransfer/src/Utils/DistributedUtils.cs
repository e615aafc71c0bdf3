using System;
using OctoTorrent;
using OctoTorrent.Common;
using Logger = Miletia.Toolkit.Logging.Logger;

namespace Miletia.FileTransfer.Utils
{
    public class DistributedUtils
    {
        public static void AddTier(ref Torrent torrent, string managerUrl)
        {
            var fileId = torrent.TorrentPath.Replace(".dfm", string.Empty);
            var lastSlash = fileId.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            fileId = fileId.Substring(lastSlash + 1);

            Logger.GetLogger<DistributedUtils>().Debug("Must be like https://managerurl:portManager/ : {0}", managerUrl);
            Logger.GetLogger<DistributedUtils>().Debug("fileId : {0}", fileId);

            var trackerTier = new RawTrackerTier
            {
                $"{managerUrl}distributed/announce"
            };
            torrent.AnnounceUrls[0] = trackerTier;
        }
    }
}
