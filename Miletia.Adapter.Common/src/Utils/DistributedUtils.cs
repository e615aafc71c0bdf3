using System;
using System.IO;
using MonoTorrent;
using MonoTorrent.Common;
using Miletia.Common.Logging;


namespace Miletia.Adapter.Common.Utils
{

    /// <summary>
    /// Rewrites a torrent's first announce tier so peers register with the distributed manager
    /// instead of the tracker baked into the file.
    /// </summary>
    public class DistributedUtils
    {

        /// <summary>
        /// Añade un tier al torrent para conectarse con el manager distribuido
        /// </summary>
        /// <param name="torrent"></param>
        /// <param name="managerUrl"></param>
        public static void AddTier(ref Torrent torrent, string managerUrl)
        {
            //Nueva manera de obtener el nombre del fichero
            string name = torrent.TorrentPath.Replace("_temp.torrent", string.Empty);
            int index = name.LastIndexOf(Path.DirectorySeparatorChar);
            // When no separator is found LastIndexOf gives -1, so Substring(0) keeps the whole
            // name unchanged.
            name = name.Substring(index + 1);

            Logger.GetLogger().Debug("Manager Url {0}", managerUrl);
            Logger.GetLogger().Debug("Replace name {0}", name);

            RawTrackerTier trackerSite = new RawTrackerTier();
            trackerSite.Add(String.Format("{0}/Downloading/register.php?name={1}&pwd=YOUR_PASSWORD&peer_id=peer01&port=6969&ip=127.0.0.1", managerUrl, name));
            // Overwrites the first tier in place; this throws if the torrent has no announce tiers
            // at all.
            torrent.AnnounceUrls[0] = trackerSite;

        }
    }
}
