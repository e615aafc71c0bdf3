/*
 * Stores and reads per-user cached objects through Barrel.Current, giving each entry a name built
 * from the id and a key, and reports when an entry expires.
 */
using System;
using Environment = System.Environment;
using MonkeyCache.Webmanager;

namespace Miletia.Dao.Repository.Cache
{
    public class DaoUserStateCache<T>
    {
        private static string GetCacheName(string key, T id)
        {
            // For key "Prefs" and id 42 the name is "User_42_Prefs"; Get, Add and
            // GetExpireDateTime all build it the same way, so they address the same entry.
            return string.Format("User_{0}_{1}", id, key);
        }
        public static DateTime GetExpireDateTime(string key, T id)
        {
            return Barrel.Current.GetExpirationDate(GetCacheName(key, id));
        }

        public static TData Get<TData>(string key, T id)
        {
            return Barrel.Current.GetObject<TData>(GetCacheName(key, id));
        }

        /// <summary>
        /// Default 2hrs expire time in the absence of the expire argument
        /// </summary>
        public static void Add<TData>(string key, T id, TData data, long? expire = null)
        {
            if (expire == null)
            {
                // An explicit expire value, including 0, skips this default; either way the value
                // is taken as seconds.
                expire = 3600 * 2;
            }
            Barrel.Current.Add(GetCacheName(key, id), data, TimeSpan.FromSeconds((long)expire));
        }
    }
}
