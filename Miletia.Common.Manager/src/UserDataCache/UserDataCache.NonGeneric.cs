/*
 * Holds cached lists keyed by user id, filled by a subclass's FetchData through AddData.
 * PopulateData clears the map and refills it under the lock; GetData reads an entry and, when
 * asked, runs that full reload on a miss before reading again.
 */
using Miletia.Async;
using System.Collections.Generic;

namespace Miletia.Common.Manager.UserDataCache
{
    public abstract class UserDataCache : IUserDataCache<UserDataCacheList>
    {
        private readonly Dictionary<int, UserDataCacheList> _dataCacheCollection = new Dictionary<int, UserDataCacheList>();
        /// <summary>
        /// Static, so one lock is shared by every instance and subclass.
        /// </summary>
        private static readonly object _dataCacheLock = new object();

        protected abstract void FetchData();

        /// <summary>
        /// Replaces an existing entry for the user instead of throwing on a duplicate key.
        /// </summary>
        protected void AddData(int userId, UserDataCacheList item)
        {
            lock (_dataCacheLock)
            {
                if (_dataCacheCollection.ContainsKey(userId))
                {
                    _dataCacheCollection[userId] = item;
                }
                else
                {
                    _dataCacheCollection.Add(userId, item);
                }
            }
        }

        public UserDataCacheList GetData(int userId, bool loadIfNull = false)
        {
            UserDataCacheList dataCache = null;

            lock (_dataCacheLock)
            {
                if (_dataCacheCollection.ContainsKey(userId))
                {
                    dataCache = _dataCacheCollection[userId];
                }
            }

            // A miss reloads every user, not just this one.
            if (dataCache == null & loadIfNull)
            {
                PopulateData();
            }

            // Reads again so an entry stored by the reload is returned; still null if nothing was
            // added for this user.
            lock (_dataCacheLock)
            {
                if (_dataCacheCollection.ContainsKey(userId))
                {
                    dataCache = _dataCacheCollection[userId];
                }
            }

            return dataCache;
        }

        public bool HasData(int userId)
        {
            UserDataCacheList dataCache = GetData(userId, true);

            // An empty list counts the same as no entry.
            return dataCache != null && dataCache.HasValues;
        }

        protected void DeleteData(int userId)
        {
            lock (_dataCacheLock)
            {
                _dataCacheCollection.Remove(userId);
            }
        }

        public void PopulateData(AsyncRequestEngine _asyncEngine = null)
        {
            lock (_dataCacheLock)
            {
                _dataCacheCollection.Clear();

                // Runs while the lock is held; AddData calls made from it on this thread re-enter
                // the lock, which C# allows.
                FetchData();
            }

            if (_asyncEngine != null)
            {
                _asyncEngine.RefreshUserColumnsCache();
            }
        }
    }
}
