/*
 * Hosts an IPC remoting endpoint through which another process hands over an
 * InfoConnectionLauncher and then tells local code about it. StartIpcServer registers a named
 * IpcChannel and publishes RemoteObject. Each remote call reaches SendInfo here, which keeps the
 * value in a static field and raises OnReceiveConnectionInfo, so subscribers can read it back
 * through the InfoConnectionLauncher property.
 */
namespace Miletia.Agent.Core.Connection
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Security.Principal;
    using System.Threading;
    using Miletia.Common.ConnectionLauncher;
    using Miletia.Common.Logging;

    /// <summary>
    /// Provide Ipc connection to tray
    /// </summary>
    public static class ConnectionProvider
    {
        /// <summary>
        /// Delegate for received connection
        /// </summary>
        public delegate void ReceiveConnection();

        /// <summary>
        /// Information connection launcher from tray
        /// </summary>
        private static InfoConnectionLauncher infoConnectionLauncherReceive;

        /// <summary>
        /// Event when receive connection launcher
        /// </summary>
        public static event ReceiveConnection OnReceiveConnectionInfo;

        /// <summary>
        /// Gets the info connection launcher.
        /// </summary>
        public static InfoConnectionLauncher InfoConnectionLauncher
        {
            get
            {
                // Holds only the latest value passed to SendInfo and is null until the first call
                // arrives.
                return infoConnectionLauncherReceive;
            }
        }

        /// <summary>
        /// Starts the ipc server.
        /// </summary>
        public static void StartIpcServer()
        {
            Logger.GetLogger(typeof(ConnectionProvider), null).Debug("Start IPCServer for connection");

            try
            {
                //Create SID for IpcChannel
                var securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));

                IDictionary properties = new Hashtable();
                properties["name"] = "Miletia.ConnectionLauncher.IpcServer";
                // The world SID is translated to an account name because authorizedGroup takes a
                // group name, not a SID; accounts in that group may then open the port.
                properties["authorizedGroup"] = securityIdentifier.ToString();
                properties["priority"] = "20";
                properties["portName"] = "Miletia.ConnectionLauncher.IpcServer";

                // Low restricts which types the binary formatter deserializes from incoming calls;
                // the client provider lets the same channel also make outgoing calls.
                var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Low };
                var clientProvider = new BinaryClientFormatterSinkProvider();

                ChannelServices.RegisterChannel(new IpcChannel(properties, clientProvider, serverProvider), false);
                // SingleCall creates a new RemoteObject per incoming call, so it keeps no state;
                // all state lives in this static class.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteObject), "Miletia.ConnectionLauncher.RemotingObject", WellKnownObjectMode.SingleCall);
            }
            catch (Exception e)
            {
                // Every failure is swallowed, including a name already in use, so callers are not
                // told that the start failed; logging is skipped while the thread is being
                // aborted.
                if (Thread.CurrentThread.ThreadState != ThreadState.AbortRequested && Thread.CurrentThread.ThreadState != ThreadState.Aborted)
                {
                    Logger.GetLogger(typeof(ConnectionProvider), null).Error(e);
                }
            }
        }

        /// <summary>
        /// Stops the ipc server.
        /// </summary>
        public static void StopIpcServer()
        {
            var channel = ChannelServices.GetChannel("Miletia.ConnectionLauncher.IpcServer");
            // GetChannel gives null when nothing is registered under this name, so stopping before
            // a start, or twice, does nothing.
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }

        /// <summary>
        /// Stocks the info and throw the received event.
        /// </summary>
        /// <param name="infoConnectionLauncher">The InfoConnectionLauncher object</param>
        /// <returns>Was sent = True (Always true)</returns>
        public static bool SendInfo(InfoConnectionLauncher infoConnectionLauncher)
        {
            Logger.GetLogger(typeof(ConnectionProvider), null).Info("The IPC server for connection received a new demand");
            infoConnectionLauncherReceive = infoConnectionLauncher;
            Logger.GetLogger(typeof(ConnectionProvider), null).Debug("Raise event to inform Agent service of the new connection");
            // Handlers run synchronously on the thread carrying the remote call, and true is
            // returned only after they finish; an exception from a handler travels back to the
            // caller instead.
            InvokeReceiveConnectionInfo();
            return true;
        }

        /// <summary>
        /// Invokes receive connection info.
        /// </summary>
        public static void InvokeReceiveConnectionInfo()
        {
            // The local copy means a handler removed on another thread between the check and the
            // call cannot leave a null to invoke.
            ReceiveConnection handler = OnReceiveConnectionInfo;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
