/*
 * Runs a small HTTP listener on a background thread that answers every request on the agent's web
 * port with a redirect to this agent's device page on the manager. GetInstance keeps one shared
 * instance, StartRedirectionServer launches the accept loop, and StopRedirectionServer ends it.
 * The loop keeps a single pending accept: StartThreadServer begins one, waits for it to complete,
 * then begins the next, and ListenerCallback builds and sends each redirect.
 */
using System;
using System.Net;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Logging;

namespace Miletia.Agent.Core.Http
{
    internal class LocalServer
    {
        /// <summary>
        /// Shared instance; it is created by the first GetInstance call and cleared only by
        /// Dispose.
        /// </summary>
        private static LocalServer instance;
        private static readonly object lockInstance = new object();
        private readonly AgentService service;
        private Thread serverThread;
        private HttpListener listener;
        /// <summary>
        /// Loop flag read by the accept loop; StopRedirectionServer sets it false so the loop exits
        /// after its current wait returns.
        /// </summary>
        private bool started = true;

        /// <summary>
        ///     Constructor
        /// </summary>
        private LocalServer(AgentService service)
        {
            this.service = service;
        }

        /// <summary>
        ///     Return the singleton of LocalServer
        /// </summary>
        /// <returns>LocalServer</returns>
        public static LocalServer GetInstance(AgentService agentService)
        {
            lock (lockInstance)
            {
                if (instance == null)
                {
                    instance = new LocalServer(agentService);
                }
            }

            return instance;
        }

        /// <summary>
        ///     Start the redirection server
        /// </summary>
        public void StartRedirectionServer()
        {
            serverThread = new Thread(StartThreadServer) { Name = OemConfiguration.RedirectionServerThreadName };
            serverThread.Start();
        }

        /// <summary>
        ///     Stop the redirection server
        /// </summary>
        public void StopRedirectionServer(object o)
        {
            StopRedirectionServer();
        }

        /// <summary>
        ///     Stop the redirection server
        /// </summary>
        public void StopRedirectionServer()
        {
            Logger.GetLogger(this).Info("Stop redirection server");

            try
            {
                started = false;
                if (listener != null)
                {
                    // Stop and Abort close the listener, and nulling it lets a later
                    // StartThreadServer create a fresh listener instead of skipping setup.
                    listener.Stop();
                    listener.Abort();
                    listener = null;
                }
            }
            catch (Exception e)
            {
                Logger.GetLogger(this).Error("On stop redirection server", e);
            }
        }

        /// <summary>
        ///     Start the thread server
        /// </summary>
        private void StartThreadServer()
        {
            // Setup runs only when no listener exists, so a second start while one is open does
            // nothing.
            if (listener == null)
            {
                try
                {
                    listener = new HttpListener();
                    listener.Prefixes.Add("http://*:" + service.AgentConfiguration.WebAgentPort + "/");
                    listener.Start();
                    started = true;

                    Logger.GetLogger(this).Info("Local listener redirection - Listening on http://*:" + 
                        service.AgentConfiguration.WebAgentPort);

                    while (started)
                    {
                        Logger.GetLogger(this).Debug("this.started: {0}, this.listener.IsListening: {1}",
                            started, listener.IsListening);
                        if (listener.IsListening)
                        {
                            Logger.GetLogger(this).Debug("redirection server started = {0}", started);
                            var result = listener.BeginGetContext(ListenerCallback, listener);
                            // Blocks until a request arrives, so only one accept is pending at a
                            // time; the callback does the actual handling.
                            result.AsyncWaitHandle.WaitOne();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every HttpListenerException from setup or the loop is reported as the port
                    // being in use, and only at Debug level.
                    if (e is HttpListenerException)
                    {
                        Logger.GetLogger(this).Debug("The port {0} is already in use",
                            service.AgentConfiguration.WebAgentPort);
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("Opening port Error", e);
                    }
                }
            }
        }

        /// <summary>
        ///     Callback of the redirection server
        /// </summary>
        private void ListenerCallback(IAsyncResult result)
        {
            Logger.GetLogger(this).Debug("callback redirection");
            // Uses the listener passed as state to BeginGetContext, not the field, which
            // StopRedirectionServer may already have nulled.
            var listener = (HttpListener)result.AsyncState;

            if (listener != null && listener.IsListening)
            {
                Logger.GetLogger(this).Debug("HttpListener.IsListenning: {0}", listener.IsListening);
                try
                {
                    var context = listener.EndGetContext(result);
                    string localPath;

                    if (service.AgentConfiguration.ManagerHandlerURL.Scheme == Uri.UriSchemeHttp)
                    {
                        localPath = string.Format("http://{0}:{1}/Device/{2}",
                            service.AgentConfiguration.ManagerHandlerURL.Host,
                            service.AgentConfiguration.ManagerHandlerURL.Port,
                            service.AgentInfo.AgentIdentifier);
                    }
                    else
                    {
                        localPath = string.Format("https://{0}:{1}/Device/{2}",
                            service.AgentConfiguration.ManagerHandlerURL.Host,
                            service.AgentConfiguration.ManagerHandlerURL.Port,
                            service.AgentInfo.AgentIdentifier);
                    }

                    Logger.GetLogger(this).Info("redirection to: {0}", localPath);

                    // Redirect sets the Location header and a redirect status; Close then sends
                    // the response and frees the connection.
                    context.Response.Redirect(localPath);
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Logger.GetLogger(this).Error("On redirection callback", e);
                }
            }
            else
            {
                Logger.GetLogger(this).Debug("Redirection server is not listening");
            }
        }

        public void Dispose()
        {
            // Only clears the shared reference; it does not stop a running listener.
            instance = null;
        }
    }
}
