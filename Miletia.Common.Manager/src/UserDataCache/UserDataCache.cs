/*
 * Keyed per-user cache of column lists, in which each user id maps to one list built by the
 * derived FetchData. PopulateData clears everything and fetches again under the cache lock, so
 * readers wait instead of seeing a partial cache. Afterwards it notifies the async engine if one
 * was passed in. A miss in GetData can trigger that full reload.
 */
using System.Collections.Generic;
using Miletia.Async;
using Miletia.Manager.Common;
using Miletia.Common.Utils;
using Miletia.Common.Logging;

namespace Miletia.Common.Manager.UserDataCache
{
    public abstract class UserDataCache<T, TU> : IUserDataCache<T> where T : UserDataCacheList<TU> where TU : IUserDataCacheItem
    {
        private readonly object _dataCacheLock = new object();
        private readonly Dictionary<int, T> _dataCacheCollection = new Dictionary<int, T>();

        public T GetData(int userId, bool loadIfNull = false)
        {
            lock (_dataCacheLock)
            {
                T dataList;
                if (_dataCacheCollection.TryGetValue(userId, out dataList))
                {
                    return dataList;
                }
            }
            // On a miss without loadIfNull the caller gets null, the default of the list class
            // type.
            if (!loadIfNull)
            {
                return default(T);
            }
            // Reloads the cache for all session users, not only this one. The retry passes
            // loadIfNull as false, so a user who is still missing gets null and the method does
            // not loop.
            PopulateData();

            return GetData(userId);
        }

        public bool HasData(int userId)
        {
            var dataList = GetData(userId, true);

            // Returns false both when the user has no entry after a reload and when the stored
            // list is empty.
            return dataList != null && dataList.HasValues;
        }

        protected abstract void FetchData();

        protected void AddData(int userId, T item)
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

        protected void DeleteData(int userId)
        {
            lock (_dataCacheLock)
            {
                if (!_dataCacheCollection.ContainsKey(userId))
                {
                    return;
                }

                _dataCacheCollection.Remove(userId);
            }
        }

        public void PopulateData(Miletia.Async.AsyncRequestEngine asyncEngine = null)
        {
            // FetchData calls AddData, which locks the same object again. Monitor locks are
            // reentrant, so this does not deadlock.
            lock (_dataCacheLock)
            {
                _dataCacheCollection.Clear();

                FetchData();
            }

            if (asyncEngine != null)
            {
                // Runs only after the new data is in place and the lock has been released.
                asyncEngine.RefreshUserColumnsCache();
            }
        }
    }

    public abstract class UserDataCacheList<T> : List<T>, IUserDataCacheList where T : IUserDataCacheItem
    {
        public bool HasValues
        {
            get { return Count != 0; }
        }

        protected UserDataCacheList()
        {
        }

        protected UserDataCacheList(IEnumerable<T> items)
        {
            AddRange(items);
        }
    }
}
