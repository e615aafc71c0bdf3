/*
 * Runs the agent's periodic pulse from a thread-pool timer and, when synchronisation is enabled,
 * lets a remote caller trigger work through an HTTP listener on its own thread. The timer starts
 * disabled, so no pulse runs until Start, Reset or UpdatePulseFrequency arms it. Each incoming
 * request carries a JSON boolean: true forces a server refresh and false forces an immediate
 * pulse. Started and _shouldHandleSynchro are shared by the timer, the listener thread and
 * Stop/Dispose. Dispose clears Started first so that the listener's shutdown exception is not
 * logged as an error.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Miletia.Common.Agent;
using Miletia.Common.Serialization;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.PulseEngine
{
    public class AgentPulse : AgentPulseEngine
    {
        /// <summary>
        /// Set to null by Dispose, which turns the null-conditional Change calls in Start, Stop and
        /// UpdatePulseFrequency into no-ops.
        /// </summary>
        private Timer _timerPulse;
        private readonly Thread _threadSynchro;
        private HttpListener _httpListenerSynchro;
        /// <summary>
        /// Cleared by Stop, so synchronisation requests are still answered but no longer acted on.
        /// </summary>
        private bool _shouldHandleSynchro = true;

        public AgentPulse(IAgentPulseService service) : base(service)
        {
            Started = true;
            // A due time of -1 keeps the timer disabled, and Start replaces the 30000 ms period
            // when it arms the timer.
            _timerPulse = new Timer(CallbackPulse, null, -1, 30000);
            if (Service.AgentConfiguration.SynchronisationEnabled)
            {
                // Created only when synchronisation is enabled, so otherwise the field stays null
                // and CloseListenerHandler aborts it through ?..
                _threadSynchro = new Thread(ThreadListenSynchronization)
                {
                    Name = "Miletia.Pulse.Engine.Pull"
                };
                _threadSynchro.Start();
            }
        }

        private void CallbackPulse(object state)
        {
            // Timer callbacks run on pool threads that may already carry a name, and a thread's
            // name can be set only once, hence the null check.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "Miletia.Service.Pulse";
            ExecutePulse();
        }

        public override void Start()
        {
            Logger.GetLogger(this).Debug("Start pulse engine");

            Started = true;
            _shouldHandleSynchro = true;
            // Due time 0 fires a pulse at once and then every PulseDelay seconds; with PulseDelay
            // 30 the period is 30000 ms.
            _timerPulse?.Change(0, Service.AgentConfiguration.PulseDelay * 1000);
        }

        public override void UpdatePulseFrequency()
        {
            var delayInMilSec = Service.AgentConfiguration.PulseDelay * 1000;
            // Both the due time and the period are the delay, so unlike Start the next pulse comes
            // one full delay from now, for example 60000 ms when PulseDelay is 60.
            _timerPulse?.Change(delayInMilSec, delayInMilSec);
        }

        public override void Stop()
        {
            Logger.GetLogger(this).Debug("Stop pulse engine");

            Started = false;
            _shouldHandleSynchro = false;
            // Due time -1 disables the timer, and the period argument has no effect while the
            // timer is disabled.
            _timerPulse?.Change(-1, Service.AgentConfiguration.PulseDelay * 1000);
        }

        public override void Reset()
        {
            // Forces an immediate pulse on a timer thread and restarts the period count from now.
            _timerPulse.Change(0, Service.AgentConfiguration.PulseDelay * 1000);
        }

        private void ThreadListenSynchronization()
        {
            try
            {
                _httpListenerSynchro = new HttpListener();
                // The wildcard host accepts requests on any local address for the configured port.
                _httpListenerSynchro.Prefixes.Add($"http://*:{Service.AgentConfiguration.SynchronisationPort}/");
                _httpListenerSynchro.Start();
                Logger.GetLogger(this).Info($"Synchro - Listening on http://*:{Service.AgentConfiguration.SynchronisationPort}");
                while (_httpListenerSynchro != null)
                {
                    if (_httpListenerSynchro.IsListening)
                    {
                        // Requests are accepted one at a time: the thread blocks on the wait
                        // handle until this context completes, then asks for the next one.
                        _httpListenerSynchro.BeginGetContext(ListenerCallbackPulse, _httpListenerSynchro).AsyncWaitHandle.WaitOne();
                        Logger.GetLogger(this).Info("Receive new synchro");
                    }
                }
            }
            catch (Exception e)
            {
                // Dispose sets Started to false before stopping the listener, so the exception
                // that ends this loop during shutdown is not logged as an error.
                if (Started)
                    Logger.GetLogger(this).Error("Erreur pendant l'ouverture du port", e);
            }
            Logger.GetLogger(this).Debug("ThreadListenSynchronization thread is ended");
        }

        private void ListenerCallbackPulse(IAsyncResult result)
        {
            var httpListener = (HttpListener)result.AsyncState;
            if (httpListener == null || !httpListener.IsListening)
                return; // pour eviter l'erreur dans la console de débogage "Cannot access a disposed object"
            HttpListenerContext context = null;
            try
            {
                context = httpListener.EndGetContext(result);
                var inputStream = context.Request.InputStream;
                // The body must be a JSON boolean; any other content makes the cast throw, which
                // is logged below while the finally block still closes the response.
                var forcedSyncro = (bool)JsonSerializer.GetSerializer().DeSerialize(inputStream);
                // The response is closed before any pulse work, so the caller is not kept waiting
                // for it.
                context.Response.Close();
                if (_shouldHandleSynchro)
                {
                    Logger.GetLogger(this).Debug("Pulse (Forced synchro)");
                    if (!forcedSyncro)
                    {
                        Logger.GetLogger(this).Debug("GetTaskQueue");
                        if (!Service.AgentInfo.IsLocalServer)
                        {
                            // Remote agents go through Reset so the pulse runs on a timer thread,
                            // while a local server runs the pulse directly on this callback
                            // thread.
                            Reset();
                        }
                        else
                        {
                            ExecutePulse();
                        }                        
                    }
                    else
                    {
                        Logger.GetLogger(this).Debug("Forced Hello");
                        Service.RefreshServer(true);
                    }
                }
                else
                {
                    Logger.GetLogger(this).Debug("Receive synchronization, but it's currently disabled");
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Http encounter an exception", ex);
            }
            finally
            {
                if (context != null)
                {
                    try
                    {
                        Logger.GetLogger(this).Debug("hl.IsListening: " + httpListener.IsListening);
                        context.Response.Close(); // pour eviter l'erreur dans la console de débogage "Cannot access a disposed object"
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this).Error("Error on closing HttpListenerResponse", ex);
                    }
                }
            }
        }

        public override void Dispose()
        {
            Started = false;
            Stop();
            CloseListenerHandler();
            _timerPulse.Dispose();
            _timerPulse = null;
        }

        private void CloseListenerHandler()
        {
            // Only a listener that is still listening is stopped, so a second call, or a listener
            // that never started, skips this block.
            if (_httpListenerSynchro != null && _httpListenerSynchro.IsListening)
            {
                Logger.GetLogger(this).Info("Stop the http listener (synchronization)");
                _httpListenerSynchro.Stop();
                _httpListenerSynchro.Abort();
                // A null field is the exit condition of the accept loop in
                // ThreadListenSynchronization.
                _httpListenerSynchro = null;
            }
            _threadSynchro?.Abort();
        }
    }
}
