/*
 * Keeps the process-wide registry of VNC proxy sessions, one per agent identifier, in a list that
 * is locked on itself. CreateUltraVncProxy registers a session and CreateVncProxy also starts it;
 * Refresh forwards fresh agent data, and the Stop methods end processes or mark sessions closed
 * and drop them. Every change is followed by a push of per-user session lists, through the
 * RequestVncProxyList instant event, to each session of each affected user. SessionManager add and
 * remove events trigger the same push. Ports are chosen by scanning configured ranges against live
 * TCP listeners and the ports that registered sessions hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Miletia.Common.Logging;
using Miletia.Async;
using Miletia.Async.Events;
using Miletia.Async.Tasks;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.VncProxyEngine.Async;
using System.Net.NetworkInformation;
using System.IO;
using System.Net;

namespace Miletia.VncProxyEngine
{
    public class VncProxyManager : IVncProxyManager
    {
        /// <summary>
        /// Volatile, so the unlocked null check in Instance sees a fully built manager.
        /// </summary>
        private static volatile VncProxyManager instance;
        private static readonly object syncRoot = new Object();
        /// <summary>
        /// Also the lock object for every read and write of the session list.
        /// </summary>
        private readonly IList<VncProxy> vncProxies;

        public bool ObserverTickOneTime = false;

        /// <summary>
        /// Configuration of the reflector for new VNC view
        /// </summary>
        public VncProxyConfiguration Configuration { get; set; }

        /// <summary>
        /// Computed when the type is initialized from HttpContext.Current, so the manager must
        /// first be used while an HTTP request is current. The last three lie under DatasDirectory
        /// and end with a separator, so file names can be appended directly.
        /// </summary>
        public static readonly string ReflectorDirectory = HttpContext.Current.Server.MapPath("~/bin/Reflector/");
        public static readonly string WebsockifyDirectory = HttpContext.Current.Server.MapPath("~/noVNC/utils/windows/");
        public static readonly string DatasDirectory = HttpContext.Current.Server.MapPath("~/Reflector/");
        public static readonly string ConfigsDirectory = string.Format("{0}configFiles{1}", DatasDirectory, Path.DirectorySeparatorChar);
        public static readonly string LogsDirectory = string.Format("{0}logFiles{1}", DatasDirectory, Path.DirectorySeparatorChar);
        public static readonly string PasswordsDirectory = string.Format("{0}passwordFiles{1}", DatasDirectory, Path.DirectorySeparatorChar);

        /// <summary>
        /// The outer check avoids locking once the instance exists; the inner check stops two
        /// racing threads from each constructing it.
        /// </summary>
        public static VncProxyManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new VncProxyManager();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// At startup the constructor kills every running process named reflector on the machine,
        /// not only ones this manager started. It also empties and recreates the data directories,
        /// so files from earlier sessions are gone.
        /// </summary>
        private VncProxyManager()
        {
            EventManager.AddInstantEvent(AsyncEventType.RequestVncProxyList, typeof(AsyncEventVncProxyList));

            this.vncProxies = new List<VncProxy>();

            Process[] reflectors = Process.GetProcessesByName(VncProxy.REFLECTOR_NAME);

            // Suppression des process reflector qui sont en cours d'exécution
            foreach (Process reflector in reflectors)
            {
                reflector.Kill();
            }

            DeleteDirectories();
            CreateDirectories();

            // Both events go to the same handler, which re-pushes lists to everyone sharing a
            // session with that user.
            SessionManager.Instance.UserSessionAdded += this.UpdateAllVncProxyUsedByUser;
            SessionManager.Instance.UserSessionRemoved += this.UpdateAllVncProxyUsedByUser;

            Logger.GetLogger(this).Debug(string.Format("Create new instance of VncProxyManager"));
        }

        /// <summary>
        /// Refresh a VNC connection with new informations
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="repeaterId"></param>
        public void Refresh(AgentPoco agent, string repeaterId = "")
        {
            // A null agent or an unknown identifier does nothing.
            if (agent != null)
            {
                VncProxy vncProxy = this.GetVncProxy(agent.AgentIdentifier);

                // In local mode, a repeater id gets a new websocket port from the whole viewer
                // range and a fresh websockify process before the session refreshes.
                if(!string.IsNullOrEmpty(repeaterId) && vncProxy != null && vncProxy.UltraVncLocalMode) {
                    vncProxy.WebsockifyPort = GetAvailablePort(Instance.Configuration.ViewerBeginPort, Instance.Configuration.ViewerEndPort).ToString();
                    vncProxy.StartWebsockify();
                }

                if (vncProxy != null)
                {   
                    vncProxy.Refresh(agent, repeaterId);
                }
            }
        }


        /// <summary>
        /// Delete reflector configuration datas direcotires (configs, logs, passwords)
        /// </summary>
        private void DeleteDirectories()
        {
            // Failures are logged and swallowed so that CreateDirectories still runs; the done
            // message is logged either way.
            try
            {
                if (Directory.Exists(ConfigsDirectory))
                {
                    Directory.Delete(ConfigsDirectory, true);
                }

                if (Directory.Exists(LogsDirectory))
                {
                    Directory.Delete(LogsDirectory, true);
                }

                if (Directory.Exists(PasswordsDirectory))
                {
                    Directory.Delete(PasswordsDirectory, true);
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("Error while deleting reflector datas directories", e);
            }

            Logger.GetLogger(this).Debug("Reflector directories deletion : done");
        }

        private void CreateDirectories()
        {
            // DatasDirectory is created first because the other three lie inside it.
            if (!Directory.Exists(DatasDirectory))
            {
                Directory.CreateDirectory(DatasDirectory);
            }

            if (!Directory.Exists(ConfigsDirectory))
            {
                Directory.CreateDirectory(ConfigsDirectory);
            }

            if (!Directory.Exists(LogsDirectory))
            {
                Directory.CreateDirectory(LogsDirectory);
            }

            if (!Directory.Exists(PasswordsDirectory))
            {
                Directory.CreateDirectory(PasswordsDirectory);
            }

            Logger.GetLogger(this).Debug("Reflector directories creation : done");
        }

        /// <summary>
        /// Find a VncProxy instance by AgentIdentifier
        /// </summary>
        /// <param name="agentIdentifier"></param>
        /// <returns></returns>
        public VncProxy GetVncProxy(Guid agentIdentifier)
        {
            // Returns the first session with that identifier, or null.
            lock (this.vncProxies)
            {
                return this.vncProxies.FirstOrDefault(proxy => proxy.AgentIdentifier == agentIdentifier);
            }
        }

        /// <summary>
        /// Test if user is the users's list of VncProxy instance
        /// connected to a device
        /// </summary>
        /// <param name="user"></param>
        /// <param name="vncProxy"></param>
        /// <returns></returns>
        public bool UserCanUseVncProxy(string user, VncProxy vncProxy) 
        {
            // A null session gives false.
            return vncProxy != null && vncProxy.Users.Contains(user);
        }

        public IList<VncProxy> GetVncProxyList(string user)
        {
            IList<VncProxy> result;
            // Filtering happens under the lock and keeps only sessions with ConnectionEtablished
            // true that list the user. Closeable is then recomputed outside the lock on the
            // returned sessions.
            lock (this.vncProxies)
            {
                result = this.vncProxies
                             .Where(vncProxy => vncProxy.Users.Contains(user) && vncProxy.ConnectionEtablished == true)
                             .ToList();
            }

            int connectedUsersForDevice;

            // Refresh closeable attribute for all VncProxy instance
            foreach (VncProxy proxy in result)
            {
                connectedUsersForDevice = 0;

                foreach (string userInList in proxy.Users)
                {
                    connectedUsersForDevice += SessionManager.Instance.CountSessions(userInList);
                }

                // Closeable when all listed users together have at most one session. For example,
                // users with 2 and 0 sessions give 2, not closeable; 1 and 0 give 1, closeable.
                proxy.Closeable = connectedUsersForDevice <= 1;
            }

            return result;
        }

        public IList<VncProxy> GetVncProxyList()
        {
            lock (this.vncProxies)
            {
                // Returns a copy, so callers can iterate while the registry changes.
                return this.vncProxies.ToList();
            }
        }

        /// <summary>
        /// Update view of VNC connections for an user
        /// </summary>
        /// <param name="user"></param>
        public void UpdateVncProxyListView(string user, string session)
        {
            // Each call rebuilds the user's list, so it also refreshes Closeable on those
            // sessions.
            AsyncTaskVncProxyList asyncTask = new AsyncTaskVncProxyList
            {
                VncProxyList = GetVncProxyList(user)
            };

            AsyncRequestSessionEventArgs e = new AsyncRequestSessionEventArgs(asyncTask, session);

            // The task and target session id travel in the event args; the constructor has already
            // registered the RequestVncProxyList entry this lookup needs.
            EventManager.Events[AsyncEventType.RequestVncProxyList].DoUpdate(true, e);

            Logger.GetLogger(this).Debug("Update VNC Sessions of user {0} with sessionId {1}", user, session);
        }

        /// <summary>
        /// Update view of a VNC connection for several users
        /// </summary>
        /// <param name="vncProxy"></param>
        public void UpdateVncProxyListView(VncProxy vncProxy)
        {
            this.UpdateAllVncProxyListView(vncProxy.Users);
        }

        /// <summary>
        /// Updates all VncProxy list views to users given in parameter.
        /// </summary>
        /// <param name="users"></param>
        public void UpdateAllVncProxyListView(IEnumerable<string> users)
        {
            // Each session of each user gets its own push; a user with no sessions gets none.
            foreach (string user in users)
            {
                IEnumerable<string> sessions = SessionManager.Instance.GetSessions(user);

                foreach (string session in sessions)
                {
                    this.UpdateVncProxyListView(user, session);
                }
            }
        }

        /// <summary>
        /// Update all VncProxy list views.
        /// </summary>
        public void UpdateAllVncProxyListView()
        {
            this.UpdateAllVncProxyListView(SessionManager.Instance.Users);
        }

        /// <summary>
        /// Update the closeable attribute of all vncProxy of a specific user and user list view.
        /// </summary>
        /// <param name="username"></param>
        public void UpdateAllVncProxyUsedByUser(string username, string sessionId = null)
        {
            // Recupération des connexions VNC dont user fait partie
            IList<VncProxy> proxies = this.GetVncProxyList(username);

            // sessionId is unused. Every user of each of this user's established sessions is
            // pushed, so a user who shares several of them gets several pushes.
            foreach (VncProxy proxy in proxies)
            {
                this.UpdateAllVncProxyListView(proxy.Users);
            }
        }

        /// <summary>
        /// Create a new vnc proxy
        /// </summary>
        /// <param name="agentPoco"></param>
        /// <returns></returns>
        public VncProxy CreateVncProxy(AgentPoco agentPoco)
        {
            // Reuses the agent's session if one exists; Start then allocates ports, writes the
            // files and launches websockify and the reflector.
            VncProxy result = this.CreateUltraVncProxy(agentPoco);

            // Demarage process reflector
            result.Start();

            return result;
        }

        /// <summary>
        /// Registers the session without starting any process; a null agent gives a null result.
        /// The lookup and the add are one step under the list's lock, so two requests for one
        /// device share a single session.
        /// </summary>
        public VncProxy CreateUltraVncProxy(AgentPoco agentPoco)
        {
            VncProxy result = null;

            if (agentPoco != null)
            {
                lock (this.vncProxies)
                {
                    result = this.vncProxies.FirstOrDefault(proxy => proxy.AgentIdentifier == agentPoco.AgentIdentifier);

                    // If VNC connection doesn't exit
                    if (result == null)
                    {
                        Logger.GetLogger(this).Debug("VncProxy for {0} device doesn't exist -> create VncProxy instance", agentPoco.AgentIdentifier);

                        // The new session copies this flag in its constructor, so it starts as not
                        // executed; the caller's agent object is changed as well.
                        agentPoco.VncProxyCommandExecuted = false;

                        VncProxyFactory factory = new VncProxyFactory();
                        result = factory.CreateVncProxy(agentPoco);
                        this.vncProxies.Add(result);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stop a proxv
        /// </summary>
        /// <param name="agentIdentifier"></param>
        public void StopVncProxy(Guid agentIdentifier)
        {
            // A null lookup result is passed on and ignored there.
            VncProxy vncProxy = this.GetVncProxy(agentIdentifier);
            VncProxyManager.Instance.StopVncProxy(vncProxy);
        }

        /// <summary>
        /// Ends only the websocket side and leaves the reflector running. Local mode kills the
        /// local websockify; otherwise the relay is asked to stop it when stopRemoteWebsockify is
        /// set and a port is recorded.
        /// </summary>
        public void StopUltraVncProxy(Guid agentIdentifier, bool stopRemoteWebsockify=false, bool removeProxyOnList=false)
        {
            VncProxy vncProxy = this.GetVncProxy(agentIdentifier);

            if (vncProxy != null)
            {
                // on arrete websockify local ou distant
                if (vncProxy.UltraVncLocalMode)
                {
                    vncProxy.StopWebsockify();
                }
                else if (stopRemoteWebsockify && vncProxy.WebsockifyPort != null && vncProxy.WebsockifyPort != "0")
                {
                    StopRemoteWebsockify(vncProxy.RepeaterId);
                    // "0" marks the remote side as stopped, so a repeated call skips the request.
                    vncProxy.WebsockifyPort = "0";
                }

                // Cleared so that GetVncProxyList(user) stops returning this session, even when it
                // stays registered.
                vncProxy.ConnectionEtablished = false;

                if (removeProxyOnList)
                {
                    lock (this.vncProxies)
                    {
                        this.vncProxies.Remove(vncProxy);
                    }
                }

                UpdateVncProxyListView(vncProxy);
            }
        }

        /// <summary>
        /// Sends a GET to the relay's stop address for the repeater id; any failure, including an
        /// error status, is only logged as a warning.
        /// </summary>
        private void StopRemoteWebsockify(string repeaterId)
        {
            try
            {
                string uri = string.Format("https://vnc-relay.example/vncstop/{0}", repeaterId);
                var request = (HttpWebRequest)WebRequest.Create(uri);

                request.GetResponse();
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Warn(e);
            }
        }

        /// <summary>
        /// Stop a VNC connection
        /// </summary>
        /// <param name="vncProxy"></param>
        public void StopVncProxy(VncProxy vncProxy, bool removeOnList = true)
        {
            // Null is ignored. Stop kills the processes, the session is removed when removeOnList
            // is true, and then each of its users gets a new list.
            if (vncProxy != null)
            {
                vncProxy.Stop();

                if (removeOnList)
                {
                    lock (this.vncProxies)
                    {
                        this.vncProxies.Remove(vncProxy);
                    }
                }
                UpdateVncProxyListView(vncProxy);
            }
        }

        /// <summary>
        /// Return available port between begin_port and end_port parameters
        /// of lower port
        /// </summary>
        /// <param name="begin_port"></param>
        /// <param name="end_port"></param>
        /// <returns></returns>
        public int GetAvailablePort(int begin_port, int end_port)
        {
            // Scans upward from begin_port and rechecks live listeners at every step; 0 means no
            // port was free or begin_port was above end_port. For example, with 5900–5902, 5900
            // listening and 5901 held by a session, it returns 5902.
            int result = 0;

            while (begin_port <= end_port)
            {
                // if port is not currently listening && port is not in use by another process
                if (!ListenedPorts().Contains(begin_port) && PortAvailable(begin_port))
                {
                    result = begin_port;
                    break;
                }

                begin_port++;
            }

            return result;
        }

        /// <summary>
        /// Get all connected ports
        /// </summary>
        /// <returns></returns>
        public IList<int> ConnectedPorts()
        {
            // Lists local ports of Established TCP connections only; Refresh checks a session's
            // agent Port against this list.
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] connections = ipProperties.GetActiveTcpConnections();

            // On fait la liste des port sur lesquels une connexion tcp est établie
            IList<int> connectedPorts = connections.Where(tcpConnectionInformation => tcpConnectionInformation.State == TcpState.Established)
                                              .Select(tcpConnectionInformation => tcpConnectionInformation.LocalEndPoint.Port)
                                              .ToList();

            return connectedPorts;
        }

        /// <summary>
        /// Get all listening port
        /// </summary>
        /// <returns></returns>
        private IList<int> ListenedPorts()
        {
            // Lists ports with an active TCP listener on any local address.
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] listeners = ipProperties.GetActiveTcpListeners();

            return listeners.Select(activeTcpListener => activeTcpListener.Port).ToList();
        }

        public static string CreateRandomPassword(int passwordLength)
        {
            // Each character draws 4 fresh random bytes read as an unsigned integer and reduced
            // modulo the 67 allowed characters. For example, a value of 134 gives index 0, which
            // is "a".
            string allowedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@$?*";

            StringBuilder password = new StringBuilder();

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];

                for (int i = 0; i < passwordLength; i++)
                {
                    rng.GetBytes(buffer);
                    password.Append(allowedChars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)allowedChars.Length)]);
                }
            }

            return password.ToString();
        }

        public void StopVncProxies()
        {
            // Iterates a copy, so removing items inside the loop is allowed. Each session is
            // stopped and its users updated before it is removed.
            foreach (VncProxy vncProxy in this.GetVncProxyList())
            {
                this.StopVncProxy(vncProxy, false);
                lock (this.vncProxies)
                {
                    this.vncProxies.Remove(vncProxy);
                }
            }
        }

        /// <summary>
        /// Check if a port is externaly in use
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool PortAvailable(int port)
        {
            // A port counts as free here when no registered session uses it as agent or viewer
            // port; GetAvailablePort checks live listeners separately.
            lock (this.vncProxies)
            {
                return this.vncProxies.Count(p => p.ViewerPort == port || p.Port == port) == 0;
            }
        }
    }
}
