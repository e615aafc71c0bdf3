/*
 * Models one proxied VNC session per agent. It takes an agent port, a viewer port and a websocket
 * port from VncProxyManager, writes a password file and a configuration file for the session, and
 * runs a reflector process and a websockify process whose start parameters come from a subclass.
 * Refresh receives fresh agent data from the manager. It keeps the session, marks it connected or
 * stops it, depending on whether the agent's command succeeded and whether the agent port has an
 * established TCP connection. Stopping, auto-close and reflector exit all go back through the
 * manager, which drops the session and pushes new lists to its Users.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Miletia.Common.Logging;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.VncProxyEngine
{
    public abstract class VncProxy
    {
        public const string REFLECTOR_NAME = "reflector";
        public const string WEBSOCKIFY_NAME = "websockify";

        public Guid AgentIdentifier { get; private set; }

        public string Hostname { get; private set; }

        public string AgentIp { get; private set; }

        public string Password { get; set; }

        public int ViewerPort { get; set; }

        public int Port { get; set; }

        public string WebsockifyPort { get; set; }

        public string RepeaterId { get; set; }

        public bool Closeable { get; set; }

        public bool ConnectionEtablished { get; set; }

        public bool agentConnected { get; set; }

        public bool UltraVncLocalMode { get; set; }

        /// <summary>
        /// Depends only on UltraVncLocalMode: local mode gives localhost, otherwise a fixed relay
        /// host name.
        /// </summary>
        public string Host {
            get {
                return UltraVncLocalMode ? "localhost" : "vnc-relay.example";
            }
        }

        /// <summary>
        /// Copied from the agent data at construction and on each matching Refresh; while false,
        /// Refresh stops the session.
        /// </summary>
        private bool VncProxyCommandExecuted;
        /// <summary>
        /// Seconds; added once, converted to milliseconds, to the first auto-close delay only.
        /// </summary>
        private readonly int pulseDelay;
        private readonly VncProxyManager proxyManager;

        private Process reflectorProcess;
        private Process websockifyProcess;
        private Timer autoCloseTimer;

        /// <summary>
        /// Left out of JavaScriptSerializer output. These user names are summed for auto-close and
        /// Closeable, and they receive list pushes.
        /// </summary>
        [ScriptIgnore]
        public IList<string> Users { get; private set; }

        /// <summary>
        /// AgentUrl must be an absolute URI because its host becomes AgentIp. Every session gets a
        /// fresh 10-character password, which is written later into the config and password files.
        /// </summary>
        protected VncProxy(AgentPoco agentPoco)
        {
            proxyManager = VncProxyManager.Instance;
            this.AgentIdentifier = agentPoco.AgentIdentifier;
            this.VncProxyCommandExecuted = agentPoco.VncProxyCommandExecuted;
            this.Hostname = agentPoco.MachineName;
            this.AgentIp = new Uri(agentPoco.AgentUrl).Host;
            this.pulseDelay = agentPoco.PulseDelay;

            this.Password = VncProxyManager.CreateRandomPassword(10);
            this.Users = new List<string>();
        }

        /// <summary>
        /// Sets nothing: Users, the manager reference and all agent data keep their default values.
        /// </summary>
        public VncProxy()
        {
        }

        /// <summary>
        /// Refresh agent informations from new agent informations
        /// </summary>
        /// <param name="agentPoco"></param>
        /// <param name="repeaterId"></param>
        public void Refresh(AgentPoco agentPoco, string repeaterId = "")
        {
            // Data for a different agent is ignored entirely.
            if (agentPoco.AgentIdentifier == this.AgentIdentifier)
            {
                this.VncProxyCommandExecuted = agentPoco.VncProxyCommandExecuted;
                this.Hostname = agentPoco.MachineName;
                this.AgentIp = new Uri(agentPoco.AgentUrl).Host;

                if (this.VncProxyCommandExecuted)
                {
                    // With a repeater id, the session counts as established at once, without
                    // checking local TCP connections.
                    if (!string.IsNullOrEmpty(repeaterId))
                    {
                        this.ConnectionEtablished = true;
                        proxyManager.UpdateAllVncProxyListView(Users);
                        return;
                    }

                    // Established means a local TCP connection in Established state uses the agent
                    // Port. For example, Port 5500 with a live connection on local port 5500 gives
                    // true.
                    this.ConnectionEtablished = proxyManager.ConnectedPorts().Contains(Port);

                    if (!this.ConnectionEtablished)
                    {
                        // The manager kills the processes, removes this session from its list and
                        // pushes new lists to Users.
                        proxyManager.StopVncProxy(this);
                    }

                    // agentConnected limits this push to the first Refresh that sees the
                    // connection.
                    if (!this.agentConnected && this.ConnectionEtablished)
                    {
                        proxyManager.UpdateAllVncProxyListView(Users);
                        this.agentConnected = true;
                    }
                }
                else
                {
                    // Stop reflector if agentPoco.VncProxyCommandExecuted is false = an error occured
                    Logger.GetLogger(this).Warn(string.Format("VncProxyCommand returned an error for {0} device => Stopping the reflector process associated", this.AgentIdentifier));
                    proxyManager.StopVncProxy(this);
                }
            }
        }

        /// <summary>
        /// Start VNC connection with services reflector and websockify
        /// </summary>
        public void Start()
        {
            Logger.GetLogger(this).Debug(string.Format("New viewer for {0} device", this.AgentIdentifier));

            // GetAvailablePort returns 0 when a range has no free port.
            this.Port = proxyManager.GetAvailablePort(proxyManager.Configuration.AgentBeginPort, proxyManager.Configuration.AgentEndPort);
            this.ViewerPort = proxyManager.GetAvailablePort(proxyManager.Configuration.ViewerBeginPort, proxyManager.Configuration.ViewerEndPort);
            // The websocket search starts one above the viewer port and shares the viewer range.
            // For example, with range 5900–5999 and ViewerPort 5900 it tries 5901 first.
            this.WebsockifyPort = proxyManager.GetAvailablePort(ViewerPort+1, proxyManager.Configuration.ViewerEndPort).ToString();

            // Building this start info writes the password and config files named after ViewerPort
            // and Port, so both ports must already be set.
            this.reflectorProcess = new Process { StartInfo = ConfigureReflectorProcess() };

            // Websockify starts first; StartVncProxy then starts the reflector and arms the
            // auto-close timer.
            StartWebsockify();
            StartVncProxy();
        }

        /// <summary>
        /// The manager also calls this during Refresh with a repeater id in local mode, after
        /// assigning a new WebsockifyPort.
        /// </summary>
        public void StartWebsockify()
        {
            websockifyProcess = new Process { StartInfo = ConfigureWebsockifyProcess() };
            websockifyProcess.Start();
        }

        /// <summary>
        /// Stop the VNC connection
        /// </summary>
        public void Stop()
        {
            Logger.GetLogger(this).Debug(string.Format("Kill reflector for {0} device", this.AgentIdentifier));

            // reflectorProcess is null when Start never ran. Killing it raises Exited, because
            // StartVncProxy enabled events, and that runs OnReflectorExited.
            if (reflectorProcess != null && !reflectorProcess.HasExited)
            {
                reflectorProcess.Kill();
            }

            this.StopWebsockify();

            // The timer exists only if AutoClose was positive when the reflector started.
            if (autoCloseTimer != null)
                autoCloseTimer.Dispose();
        }

        public void StopWebsockify()
        {
            if (websockifyProcess != null && !websockifyProcess.HasExited)
            {
                websockifyProcess.Kill();
            }
        }

        protected abstract ProcessStartInfo ConfigureReflectorProcess();
        protected abstract ProcessStartInfo ConfigureWebsockifyProcess();

        protected string CreateConfigFile()
        {
            // The file name is keyed by agent port; an existing file is replaced so it carries the
            // current Password.
            string fullPath = VncProxyManager.ConfigsDirectory + "config" + Port + ".cfg";

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            if (!File.Exists(fullPath))
            {
                using (var writer = new StreamWriter(fullPath, false))
                {
                    // One line: "*:", the agent port, a space and the password, e.g. "*:5500 "
                    // followed by the 10 characters.
                    writer.WriteLine(string.Format("*:{0} {1}", Port, Password));
                }

                Logger.GetLogger(this).Debug(string.Format("Create configuration file for port {0}", Port));
            }

            return fullPath;
        }

        protected string CreatePasswordFile()
        {
            // Named after ViewerPort and holding only the password; an existing file is replaced.
            string fullPath = VncProxyManager.PasswordsDirectory + "password" + ViewerPort + ".pwd";

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            using (var writer = new StreamWriter(fullPath, false))
            {
                writer.WriteLine(Password);
            }

            Logger.GetLogger(this).Debug(string.Format("Create password file for viewer port {0}", ViewerPort));

            return fullPath;
        }

        private void StartVncProxy()
        {
            Logger.GetLogger(this).Debug(string.Format("Starting reflector process for {0} device", this.AgentIdentifier));

            // Associate delegate event associates to reflector, to know when it has exited. When an exited occurs we want to shut up connection
            reflectorProcess.EnableRaisingEvents = true;
            reflectorProcess.Exited += OnReflectorExited;
            reflectorProcess.Start();

            // AutoClose is in minutes and pulseDelay in seconds; both are turned into
            // milliseconds, and a period of -1 fires only once. For example, AutoClose 30 and
            // pulseDelay 60 give 1,800,000 + 60,000 = 1,860,000 ms. An AutoClose of 0 or less arms
            // no timer.
            if (proxyManager.Configuration.AutoClose > 0)
            {
                this.autoCloseTimer = new Timer(AutoCloseTimer, this, (proxyManager.Configuration.AutoClose * 60 * 1000) + (pulseDelay * 1000), -1);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the one-shot timer fires, and sums the sessions of
        /// every listed user.
        /// </summary>
        private void AutoCloseTimer(Object state)
        {
            int connectedUsers = 0;

            foreach (string user in Users)
            {
                connectedUsers += SessionManager.Instance.CountSessions(user);
            }

            // The session is kept only while the reflector runs, the agent has connected and at
            // least one user session exists. For example, AutoClose 30 re-arms a single shot of
            // 1,800,000 ms, this time without the pulse delay.
            if (!this.reflectorProcess.HasExited && this.agentConnected && connectedUsers != 0)
            {
                this.autoCloseTimer.Change(proxyManager.Configuration.AutoClose * 60 * 1000, -1);
            }
            else
            {
                // Only sessions without a repeater id are stopped here.
                if (string.IsNullOrEmpty(RepeaterId))
                {
                    proxyManager.StopVncProxy(this);
                }
            }
        }

        /// <summary>
        /// Event when reflector has exited : => kill websockify and remove the VNC connection from the manager.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void OnReflectorExited(object sender, EventArgs eventArgs)
        {
            Logger.GetLogger(this).Debug("Reflector process has exited");

            // Sessions with a repeater id stay registered when their reflector exits.
            if (string.IsNullOrEmpty(RepeaterId))
            {
                proxyManager.StopVncProxy(this);
            }

            // A copy of Users is passed, so the pushes enumerate a fixed snapshot.
            proxyManager.UpdateAllVncProxyListView(new List<string>(Users));
        }
    }
}
