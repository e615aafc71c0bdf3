/*
 * Holds the live state of one VNC connection: its users, repeater and host details, the agent
 * socket and SSL stream, the viewer WebSocket, and lock and lifecycle flags. GetData turns that
 * state into a serializable VncConnectionData snapshot for one requesting user. Most of the
 * snapshot is copied as-is, but the lock holder's display name and LockerIsMe depend on who asks.
 * Closeable and StartInProgress are computed from other state when the snapshot is built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using Fleck;
using Miletia.Async;
using Miletia.Manager.Common;

namespace Miletia.VncSecureEngine
    {
    public class VncConnection
        {
        public List<string> Users
            {
            get;
            set;
            }

        public string RepeaterId
            {
            get;
            set;
            }

        public string HostName
            {
            get;
            set;
            }

        public string Host
            {
            get;
            set;
            }

        public string AgentIp
            {
            get;
            set;
            }

        /// <summary>
        /// Counts the users in Users for whom SessionManager reports a session id, and is true when
        /// that count is 0 or 1. It queries SessionManager on every read. For example, with users a
        /// and b where only a has a session, the sum is 1, so the result is true.
        /// </summary>
        public bool Closeable
            {
            get { return Users.Sum((x) => SessionManager.Instance.GetSessionId(x) != null ? 1 : 0) <= 1; }
            }

        public int PortWebSocket
            {
            get;
            set;
            }

        public bool SessionInUse
            {
            get;
            set;
            }

        public VncSessionOwner SessionUsedBy
            {
            get;
            set;
            }

        public TcpClient Agent
            {
            get;
            set;
            }

        public IWebSocketConnection Viewer
            {
            get;
            set;
            }

        public SslStream SslStream
            {
            get;
            set;
            }

        public byte[] RfbProtocol
            {
            get;
            set;
            }

        public bool IsClosing
            {
            get;
            set;
            }

        public bool Available
            {
            get;
            set;
            }

        public int AgentId
            {
            get;
            set;
            }

        public bool StopInProgress
            {
            get;
            set;
            }

        public VncConnection()
            {
            // Starting with an empty list lets Closeable sum over Users right after construction,
            // giving 0 and so true.
            Users = new List<string>();
            }

        /// <summary>
        /// Builds a per-caller snapshot. The lock fields stay null and false unless the session is
        /// in use and SessionUsedBy has a user.
        /// </summary>
        public VncConnectionData GetData(string username, System.Guid agentIdentifier, bool isOnline)
            {
            string sessionUsedBy = null;
            bool lockerIsMe = false;

            if(this.SessionInUse && this.SessionUsedBy != null)
                {
                var webUser = this.SessionUsedBy.User;
                // Casting to object forces a reference null check, so no == overload on the user
                // type is involved.
                if((object)webUser != null)
                    {
                    lockerIsMe = (webUser.Login == username);
                    // The "(Single View)" suffix appears only to the user holding the lock. For
                    // example, a locker with Fullname "Ann" in single view sees "Ann (Single
                    // View)", while every other caller sees just "Ann".
                    sessionUsedBy = (lockerIsMe && this.SessionUsedBy.IsSingleView) ? webUser.Fullname + " (Single View)" : webUser.Fullname;
                    }
                }
            return new VncConnectionData
                {
                AgentIdentifier = agentIdentifier,
                Available = this.Available,
                RepeaterId = this.RepeaterId,
                Closeable = this.Closeable,
                StopInProgress = this.StopInProgress,
                StartInProgress = !this.Available && !this.StopInProgress,
                SessionInUse = this.SessionInUse,
                SessionUsedBy = sessionUsedBy,
                AgentIp = this.AgentIp,
                HostName = this.HostName,
                PortWebSocket = this.PortWebSocket,
                IsOnline = isOnline,
                LockerIsMe = lockerIsMe,
                Host = this.Host
                };
            }
        }

    /// <summary>
    /// Serializable snapshot of connection state built by VncConnection.GetData. GetData never
    /// assigns Installed, so snapshots from it carry false there.
    /// </summary>
    [System.Serializable]
    public class VncConnectionData : IAsyncRequestData
        {
        public System.Guid AgentIdentifier
            {
            get;
            set;
            }

        public string RepeaterId
            {
            get;
            set;
            }

        public bool Closeable
            {
            get;
            set;
            }

        public bool SessionInUse
            {
            get;
            set;
            }

        public string SessionUsedBy
            {
            get;
            set;
            }

        public bool LockerIsMe
            {
            get;
            set;
            }

        public string AgentIp
            {
            get;
            set;
            }

        public string HostName
            {
            get;
            set;
            }

        public string Host
            {
            get;
            set;
            }

        public int PortWebSocket
            {
            get;
            set;
            }

        public bool Available
            {
            get;
            set;
            }

        public bool StartInProgress
            {
            get;
            set;
            }

        public bool StopInProgress
            {
            get;
            set;
            }

        public bool IsOnline
            {
            get;
            set;
            }

        public bool Installed
            {
            get;
            set;
            }
        }
    }
