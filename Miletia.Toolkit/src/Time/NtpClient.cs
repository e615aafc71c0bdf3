/*
 * Periodically queries an NTP server over UDP and feeds the result to the shared Clock. Create
 * builds the client, which attaches itself to Clock and starts a threading timer. Each tick runs
 * Synchronize, which calls StartSynchronization, stores whether it succeeded in _isUpdated and
 * reschedules the timer, then logs and raises NtpSyncSucceed or NtpSyncFailed. LoggingBuffer reads
 * the static Disabled and Synchronized flags to decide whether to hold log records back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Miletia.Toolkit.Logging;
using Miletia.Toolkit.Time.Models;

namespace Miletia.Toolkit.Time
{
    public class NtpClient
    {
        /// <summary>
        /// Guards _isUpdated between the timer thread that writes it and readers of Synchronized.
        /// </summary>
        private static readonly object SynchronizedLocker = new object();
        /// <summary>
        /// Set by StartSynchronization when a server reply is accepted, not by Create or the
        /// constructor.
        /// </summary>
        internal static NtpClient Instance;

        private readonly string _ntpServer;
        private readonly Timer _synchronizationTimer;
        private readonly TimeSpan _syncPeriod;

        private readonly Clock _clock;

        /// <summary>
        /// These hold the offset and clock reading from just before and just after the latest
        /// successful update; their differences are passed to NtpSyncSucceed.
        /// </summary>
        private TimeSpan _previousOffset;
        private TimeSpan _currentOffset;
        private DateTime _previousDateTime;
        private DateTime _currentDateTime;
        private bool _isUpdated;

        public static bool Synchronized
        {
            get
            {
                bool synchronized = false;

                lock (SynchronizedLocker)
                {
                    synchronized = Instance != null && Instance._isUpdated;
                }

                return synchronized;
            }
        }

        /// <summary>
        /// StartSynchronization toggles this according to whether any address was obtained. While
        /// it is true, queries are skipped and LoggingBuffer stops buffering.
        /// </summary>
        public static bool Disabled { get; set; }

        /// <summary>
        /// syncPeriod is in seconds; with the default of 5, the first query runs 5 seconds after
        /// creation. A second Create throws only once a successful sync has set Instance.
        /// </summary>
        public static NtpClient Create(string ntpServer, int syncPeriod = 5)
        {
            if (String.IsNullOrEmpty(ntpServer))
            {
                throw new ArgumentNullException("ntpServer");
            }

            if (NtpClient.Instance != null)
            {
                throw new TypeLoadException("Unable to create more than one NtpClient.");
            }

            return new NtpClient(ntpServer, syncPeriod);
        }

        private NtpClient(string ntpServer, int syncPeriod)
        {
            try
            {
                this._ntpServer = ntpServer;
                this.NtpInfo = null;
                this._clock = Clock.GetClock();
                // From here on Clock reads this client's NtpInfo, which stays null until a reply
                // is accepted, so no offset is applied before then.
                this._clock.SetNtpClient(this);
                this._syncPeriod = TimeSpan.FromSeconds(syncPeriod);
                // Due time and period both equal the sync period, and the callback runs on a
                // thread-pool thread.
                this._synchronizationTimer = new Timer(delegate (object state)
                {
                    Synchronize();
                }, null, this._syncPeriod, this._syncPeriod);

            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Unable to instanciate a NtpClient from ntp server : `{0}´", ntpServer), ex);
            }
        }

        private IPHostEntry GetNtpServerHostEntry()
        {
            IPHostEntry hostEntry = null;

            try
            {
                hostEntry = Dns.GetHostEntry(this._ntpServer); 
            }
            catch (Exception ex)
            {
                string message = string.Format("Error on GetNtpServerHostEntry to resolve : {0}", this._ntpServer);
                Logger.GetLogger(this).Error(message, ex);
            }

            return hostEntry;
        }

        public void Synchronize()
        {
            // A thread's name can be set only once and pool threads are reused, so the name is
            // assigned only while it is still unset.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "Miletia.Service.TimeSync";
            }

            Logger.GetLogger(this).Info("Start NTP synchronization");

            bool synchro = false;
            try
            {
                synchro = this.StartSynchronization();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error("Error on Synchronize", ex);
            }       
            

            if (this._isUpdated != synchro)
            {
                lock (SynchronizedLocker)
                {
                    this._isUpdated = synchro;
                }
            }

            // After a failure the next attempt waits one minute instead of the sync period. The
            // period stays the sync period either way, and every run reschedules the timer again.
            TimeSpan timeSpan = synchro ? this._syncPeriod : TimeSpan.FromMinutes(1.0);
            this._synchronizationTimer.Change(timeSpan, this._syncPeriod);

            if (synchro)
            {
                Logger.GetLogger(this).Info("NTP synchronized!");
                Logger.GetLogger(this).Info("DateTime.Now: {0:O}", DateTime.Now);
                Logger.GetLogger(this).Info("NtpClient.Now: {0:O}", Clock.Now);
                if (this.NtpSyncSucceed != null)
                {
                    // These are the change in Clock.UtcNow across the update and the change in NTP
                    // offset; for example, offsets of 120 ms and then 150 ms give 30 ms.
                    TimeSpan datetimeDifference = this._currentDateTime - this._previousDateTime;
                    TimeSpan offsetDifference = this._currentOffset - this._previousOffset;
                    this.NtpSyncSucceed(datetimeDifference, offsetDifference);
                }
            }
            else
            {
                Logger.GetLogger(this).Warn("NTP not synchronized, do actions on synchronization failure.");
                if (this.NtpSyncFailed != null)
                {
                    this.NtpSyncFailed();
                }
            }
        }

        private bool StartSynchronization()
        {            
            bool synchronized = false;
            IList<IPAddress> addresses = null;

            // A literal IP address skips DNS. Otherwise a failed lookup returns null and leaves no
            // addresses.
            if (IPAddress.TryParse(this._ntpServer, out var address))
            {
                Logger.GetLogger(this).Notice("The NTP Server is an IP Address, use it as it is.");
                addresses = new List<IPAddress> { address };          
            }
            else
            {
                var hostEntry = this.GetNtpServerHostEntry();
                if (hostEntry != null)
                {
                    addresses = new List<IPAddress>(hostEntry.AddressList);
                }
            }

            bool hasValidAddresses = addresses != null && addresses.Count > 0;

            // Missing addresses switch NTP off, and a later run that obtains addresses switches it
            // back on, so Disabled follows address availability on every tick.
            if (!Disabled && !hasValidAddresses)
            {
                Logger.GetLogger(this).Warn("Unable to retrieve IP Addresses from NtpServer parameter -> disabling NTP.");
                NtpClient.Disabled = true;
            }
            else if (NtpClient.Disabled & hasValidAddresses)
            {
                Logger.GetLogger(this).Notice("IP Addresses was retrieved after NTP have been disabled -> enabling NTP.");
                NtpClient.Disabled = false;
            }


            if (!NtpClient.Disabled && hasValidAddresses)
            {
                var udpInfo = new UdpInfo() { NtpInfo = new NtpInfo() };
                var connected = false;

                // Addresses are tried in order, and the first whose Connect succeeds is kept. For
                // UDP, Connect only fixes the default remote endpoint, so no server response is
                // checked here. Port 123 is the standard NTP port.
                foreach (var addr in addresses)
                {
                    udpInfo.UdpClient = new System.Net.Sockets.UdpClient();
                    udpInfo.EndPoint = new IPEndPoint(addr, 123);

                    try
                    {
                        udpInfo.UdpClient.Connect(udpInfo.EndPoint);
                        connected = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        udpInfo.UdpClient.Close();
                        Logger.GetLogger(this).Error("Error on StartSynchronization", ex);
                    }
                }

                if (connected && udpInfo.UdpClient != null)
                {
                    try
                    {
                        // NtpInfo.Data is sent as the request, with its length taken from
                        // NtpInfo.NtpDataLength.
                        udpInfo.UdpClient.Send(udpInfo.NtpInfo.Data, NtpInfo.NtpDataLength);
                        // Polls every 100 ms for a reply; the post-increment check lets the body
                        // run up to 11 times, about 1.1 s, before giving up.
                        int iterationCount = 0;
                        do
                        {
                            Thread.Sleep(100);
                            if (udpInfo.UdpClient.Available != 0)
                            {
                                break;
                            }
                        }
                        while (iterationCount++ < 10);

                        if (udpInfo.UdpClient.Available > 0)
                        {
                            IPEndPoint endPoint = udpInfo.EndPoint;
                            byte[] data = udpInfo.UdpClient.Receive(ref endPoint);
                            // The system time taken right after the reply arrives becomes the new
                            // clock base, and Clock then adds the server-derived offset on top.
                            DateTime utcNow = DateTime.UtcNow;                        
                            udpInfo.NtpInfo.UpdateFrom(data, utcNow);

                            // Only a server-mode reply counts. Any other reply leaves the clock
                            // untouched and the result false.
                            if (udpInfo.NtpInfo.Mode == NtpMode.Server)
                            {
                                // The old offset and clock reading are captured before Update and
                                // the NtpInfo swap, so the reported differences compare the old
                                // clock with the new one.
                                this._previousOffset = ((this.NtpInfo != null) ? TimeSpan.FromMilliseconds(this.NtpInfo.LocalClockOffset) : TimeSpan.Zero);
                                this._previousDateTime = Clock.UtcNow;
                                this._clock.Update(utcNow);
                                this.NtpInfo = udpInfo.NtpInfo;
                                this._currentOffset = TimeSpan.FromMilliseconds(this.NtpInfo.LocalClockOffset);
                                this._currentDateTime = Clock.UtcNow;
                                synchronized = true;
                                NtpClient.Instance = this;
                            }
                        }
                    }
                    finally
                    {
                        // Closes the socket whether a reply arrived, timed out or failed to
                        // decode.
                        udpInfo.UdpClient.Close();
                    }
                }
            }

            return synchronized;
        }

        /// <summary>
        /// Makes the timer fire immediately. Before the first successful sync, Instance is null and
        /// this does nothing.
        /// </summary>
        public static void ForceSync()
        {
            if (NtpClient.Instance != null)
            {
                NtpClient.Instance._synchronizationTimer.Change(TimeSpan.Zero, NtpClient.Instance._syncPeriod);
            }            
        }

        /// <summary>
        /// Replaced only when a server-mode reply is accepted, so Clock keeps the last good offset
        /// through later failures.
        /// </summary>
        public NtpInfo NtpInfo { get; private set; }

        public event TimeSyncSucceedEvent NtpSyncSucceed;

        public event TimeSyncFailedEvent NtpSyncFailed;
    }
}
