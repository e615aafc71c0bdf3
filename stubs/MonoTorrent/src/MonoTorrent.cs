// Replacement for the MonoTorrent BitTorrent engine (not served by any registry here), written for this
// project from its callers (Miletia.Adapter.Common Distributed/DistributedEngine, Utils/DistributedUtils): only the types and
// members they use. No BitTorrent engine is behind it: creating an engine, a torrent manager or loading a
// torrent throws NotSupportedException, so a P2P/magnet download reports that it cannot run while the
// HTTP, FTP, SMB and file downloads work.
using System;
using System.Collections.Generic;
using System.Net;
using MonoTorrent.BEncoding;
using MonoTorrent.Client.Encryption;
using MonoTorrent.Common;

namespace MonoTorrent
{
    public sealed class InfoHash
    {
    }

    public sealed class MagnetLink
    {
        public MagnetLink(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    internal static class Unavailable
    {
        public static NotSupportedException Error()
        {
            return new NotSupportedException("BitTorrent transfers are not available: no BitTorrent engine is installed with this agent.");
        }
    }
}

namespace MonoTorrent.BEncoding
{
    public class BEncodedDictionary : Dictionary<string, object>
    {
    }
}

namespace MonoTorrent.Common
{
    public enum TorrentState
    {
        Stopped,
        Stopping,
        Downloading,
        Seeding
    }

    public class RawTrackerTier : List<string>
    {
    }

    public class TorrentFile
    {
        public string FullPath { get; set; }
    }

    public class Torrent
    {
        private Torrent()
        {
        }

        public static Torrent Load(Uri url, string location)
        {
            throw Unavailable.Error();
        }

        public InfoHash InfoHash { get; private set; }
        public string Name { get; private set; }
        public string TorrentPath { get; private set; }
        public TorrentFile[] Files { get; private set; }
        public IList<string> Pieces { get; private set; }
        public IList<RawTrackerTier> AnnounceUrls { get; private set; }
    }
}

namespace MonoTorrent.Client.Encryption
{
    public enum EncryptionTypes
    {
        All
    }
}

namespace MonoTorrent.Client
{
    public class EngineSettings
    {
        public bool PreferEncryption { get; set; }
        public EncryptionTypes AllowedEncryption { get; set; }
        public int GlobalMaxDownloadSpeed { get; set; }
        public int GlobalMaxUploadSpeed { get; set; }
    }

    public class TorrentSettings
    {
        public TorrentSettings()
        {
        }

        public TorrentSettings(int a, int b, int c, int d)
        {
        }

        public bool UseDht { get; set; }
        public bool EnablePeerExchange { get; set; }
    }

    public class FastResume
    {
    }

    public class PeerMessageEventArgs : EventArgs
    {
    }

    public class TorrentStateChangedEventArgs : EventArgs
    {
        public TorrentManager TorrentManager { get; set; }
        public TorrentState OldState { get; set; }
        public TorrentState NewState { get; set; }
    }

    public class PieceHashedEventArgs : EventArgs
    {
        public TorrentManager TorrentManager { get; set; }
        public int PieceIndex { get; set; }
        public bool HashPassed { get; set; }
    }

    public class ConnectionManager
    {
        public event EventHandler<PeerMessageEventArgs> PeerMessageTransferred;
    }

    public class TorrentManager
    {
        public TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
        {
            throw Unavailable.Error();
        }

        public TorrentManager(MagnetLink magnetLink, string savePath, TorrentSettings settings, string metadataPath)
        {
            throw Unavailable.Error();
        }

        public event EventHandler<TorrentStateChangedEventArgs> TorrentStateChanged;
        public event EventHandler<PieceHashedEventArgs> PieceHashed;

        public InfoHash InfoHash { get; private set; }
        public Torrent Torrent { get; private set; }
        public TorrentState State { get; private set; }
        public double Progress { get; private set; }

        public void HashCheck(bool autoStart)
        {
            throw Unavailable.Error();
        }

        public void Start()
        {
            throw Unavailable.Error();
        }

        public void Stop()
        {
            throw Unavailable.Error();
        }
    }

    public class ClientEngine : IDisposable
    {
        public ClientEngine(EngineSettings settings)
        {
            throw Unavailable.Error();
        }

        public bool LocalPeerSearchEnabled { get; set; }
        public EngineSettings Settings { get; private set; }
        public ConnectionManager ConnectionManager { get; private set; }
        public IList<TorrentManager> Torrents { get; private set; }

        public void ChangeListenEndpoint(IPEndPoint endpoint)
        {
            throw Unavailable.Error();
        }

        public bool Contains(InfoHash infoHash)
        {
            throw Unavailable.Error();
        }

        public bool Contains(TorrentManager manager)
        {
            throw Unavailable.Error();
        }

        public void Register(TorrentManager manager)
        {
            throw Unavailable.Error();
        }

        public void Unregister(TorrentManager manager)
        {
            throw Unavailable.Error();
        }

        public void StopAll()
        {
            throw Unavailable.Error();
        }

        public void Dispose()
        {
        }
    }
}
