/*
 * Keeps an application clock made of a base time plus a running stopwatch, optionally shifted by
 * the NTP offset of an attached NtpClient. The single static instance starts from the system UTC
 * time. NtpClient registers itself through SetNtpClient and, after each successful sync, calls
 * Update to rebase the time and restart the stopwatch. UtcNow, Now and Today are all derived from
 * that one instance.
 */
using System;
using System.Diagnostics;

namespace Miletia.Toolkit.Time
{
    public class Clock
    {
        private static Clock _instance = new Clock();

        private readonly Timer _clockTimer;

        private DateTime _baseDate;

        private NtpClient _ntpClient;

        private Clock()
        {
            this._baseDate = DateTime.UtcNow;
            this._clockTimer = Clock.StartTimer();
        }

        /// <summary>
        /// Example: a base of 10:00:00.000, a stopwatch at 2.5 s and a LocalClockOffset of 150 give
        /// 10:00:02.650. With no NtpClient attached, or before it has NtpInfo, the result is only
        /// the base plus elapsed time.
        /// </summary>
        private DateTime GetUtcNow()
        {
            DateTime baseDate = this._baseDate + this._clockTimer.ElapsedTime;
            if (this._ntpClient != null && this._ntpClient.NtpInfo != null)
            {
                baseDate += TimeSpan.FromMilliseconds(this._ntpClient.NtpInfo.LocalClockOffset);
            }

            return baseDate;
        }

        private DateTime GetNow()
        {
            // Local time is UTC plus the local zone's offset at the current system time, with the
            // kind set to Local.
            return DateTime.SpecifyKind(this.GetUtcNow() + TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), DateTimeKind.Local);
        }

        public static Clock.Timer StartTimer()
        {
            Clock.Timer timer = new Timer();
            timer.Start();
            return timer;
        }

        internal void SetNtpClient(NtpClient ntpClient)
        {
            if (ntpClient == null)
            {
                throw new ArgumentNullException("ntpClient");
            }

            this._ntpClient = ntpClient;
        }

        /// <summary>
        /// Restarting the stopwatch together with the new base keeps GetUtcNow from adding time
        /// that elapsed before the update.
        /// </summary>
        internal void Update(DateTime baseDate)
        {
            this._baseDate = baseDate;
            this._clockTimer.Restart();
        }

        public static Clock GetClock()
        {
            return Clock._instance;
        }

        public static DateTime UtcNow
        {
            get
            {                
                return Clock._instance.GetUtcNow();
            }
        }
        public static DateTime Now
        {
            get
            {
                return Clock.GetClock().GetNow();
            }
        }

        public static DateTime Today
        {
            get
            {
                DateTime now = Clock.Now;
                // Subtracting the time of day leaves midnight of the same date, still with Kind
                // set to Local.
                return now.Add(-now.TimeOfDay);
            }
        }

        /// <summary>
        /// A thin wrapper over Stopwatch whose Start always begins again from zero.
        /// </summary>
        public class Timer
        {
            private readonly Stopwatch _timer;

            internal Timer()
            {
                this._timer = new Stopwatch();
            }

            public bool IsRunning
            {
                get
                {
                    return this._timer.IsRunning;
                }
            }

            public TimeSpan ElapsedTime
            {
                get
                {
                    return this._timer.Elapsed;
                }
            }

            internal void Start()
            {
                this.Restart();
            }

            public void Restart()
            {
                this._timer.Reset();
                this._timer.Start();
            }

            public void Stop()
            {
                this._timer.Stop();
            }
        }
    }
}
