using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Miletia.Common.Logging;
using Miletia.Dao.Repository.WebManager;

namespace Miletia.Web.Manager.Engine
{
    internal class BruteForceEngine
    {
        /// <summary>
        /// Lock for brute force list.
        /// </summary>
        private readonly object _bruteForceLocker = new object();
        /// <summary>
        /// User list
        /// </summary>
        private readonly IList<BruteForceUser> _users;
        /// <summary>
        /// the number of failed attempts before the account is locked.
        /// </summary>
        private int BruteForceCounter { get; set; }
        /// <summary>
        /// Duration of account lock.
        /// </summary>
        private int BruteForceTimer { get; set; }

        private BruteForceEngine()
        {
            _users = new List<BruteForceUser>();
            LoadBruteForceSettings();
        }

        private void LoadBruteForceSettings()
        {
            BruteForceCounter =
                DaoManagerConfiguration.GetConfig("bruteforce_counter", config =>
                {
                    int result;
                    // A missing or non-numeric setting falls back to 3 attempts.
                    return int.TryParse(config, out result) ? result : 3;
                });

            BruteForceTimer =
                DaoManagerConfiguration.GetConfig("bruteforce_timer", config =>
                {
                    int result;
                    // The value is in minutes. A missing or non-numeric setting falls back to 15.
                    return int.TryParse(config, out result) ? result : 15;
                });
        }

        /// <summary>
        /// Test if a user is locked.
        /// </summary>
        /// <param name="username">login</param>
        /// <returns>True if the user is locked, otherwise false.</returns>
        internal bool IsLockedUser(string username)
        {
            bool result = true;

            lock (_bruteForceLocker)
            {
                // Names are trimmed before matching, so " admin" and "admin" share one entry. The
                // comparison is case-sensitive.
                var userFromList = _users.FirstOrDefault(x => x.Username == username.Trim());

                if (userFromList == null)
                {
                    // A name seen for the first time gets an entry with the full allowance.
                    // Countdown only acts on existing entries, so this check must run before a
                    // failure is counted.
                    userFromList = new BruteForceUser(username.Trim());
                    _users.Add(userFromList);
                }

                // Locked means no attempts remain. The entry stays locked until its timer restores
                // the counter or a successful login removes it.
                result = userFromList.Counter == 0;
            }
            return result;
        }
        /// <summary>
        /// Reduce the number of attempts to connect a user with the specified login..
        /// </summary>
        /// <param name="username">User Login</param>
        internal void Countdown(string username)
        {
            lock (_bruteForceLocker)
            {
                var user = _users.FirstOrDefault(x => x.Username == username.Trim());

                // The counter stops at zero, so failures made while locked neither go negative nor
                // restart the timer.
                if (user != null && user.Counter > 0)
                {
                    user.Counter--;
                    if (user.Counter == 0)
                    {
                        // The lock begins on the failure that uses the last attempt. With the
                        // defaults, the third failure locks the name for 15 minutes.
                        user.StartTimer(TimeSpan.FromMinutes(BruteForceTimer));
                    }
                }
            }
        }
        /// <summary>
        /// Reset the number of attempts to connect a user with the specified login after login.
        /// </summary>
        /// <param name="username">Login sur lequel reinitialisé les connexions</param>
        internal void ResetCounterAfterLogin(string username)
        {
            lock (_bruteForceLocker)
            {
                var userListRaw = _users.FirstOrDefault(x => x.Username == username.Trim());
                if (userListRaw != null)
                {
                    // Removing the entry rather than resetting it means the next check creates a
                    // fresh entry with the full allowance.
                    _users.Remove(userListRaw);
                }
            }
        }

        /// <summary>
        /// BruteForceEngine instance.
        /// </summary>
        internal static BruteForceEngine Instance
        {
            get
            {
                // The second check inside the lock ensures only one engine is built when several
                // threads arrive together.
                if (_instance == null)
                {
                    lock (InstanceLocker)
                    {
                        if(_instance == null)
                        {
                            _instance = new BruteForceEngine();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// BruteForceEngine Locker
        /// </summary>
        private static readonly object InstanceLocker = new object();
        /// <summary>
        /// Instance
        /// </summary>
        private static BruteForceEngine _instance ;

        #region Class

        private class BruteForceUser
        {
            /// <summary>
            /// Timer
            /// </summary>
            private Timer _timer;
            /// <summary>
            /// Login.
            /// </summary>
            public string Username { get; set; }
            /// <summary>
            /// Number of attempts to connect remaining before locking the user.
            /// </summary>
            public int Counter { get; set; }

            //constructor
            internal BruteForceUser(string username)
            {
                Username = username;
                // Entries are created only from engine methods, so the instance already exists
                // here.
                Counter = Instance.BruteForceCounter;
            }

            /// <summary>
            /// Start lock on user.
            /// </summary>
            internal void StartTimer(TimeSpan lockTime)
            {
                Logger.GetLogger(typeof(BruteForceEngine), null).Warn("Lock user {0} for {1} !", Username, lockTime);
                // The due time is in milliseconds and a period of -1 makes the timer fire once.
                // The field keeps a reference to the timer while the lock runs.
                _timer = new Timer((state) => { AllowLogin(); }, null, (long)lockTime.TotalMilliseconds, -1);
            }

            /// <summary>
            /// Reset the number of attempts to connect.
            /// </summary>
            private void AllowLogin()
            {
                // This runs on a thread-pool thread when the timer fires, and restores the
                // configured number of attempts.
                Counter = Instance.BruteForceCounter;
                _timer.Dispose();
            }
        }
        #endregion


    }
}
