// Replacement for MonkeyCache.Webmanager's Barrel: an in-process key/value cache with expiry,
// holding only the members Miletia.Dao calls (Current, Add, GetObject, GetExpirationDate).
using System;
using System.Collections.Concurrent;

namespace MonkeyCache.Webmanager
{
    public class Barrel
    {
        private readonly ConcurrentDictionary<string, Tuple<object, DateTime>> entries = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

        public static Barrel Current { get; } = new Barrel();

        public void Add<T>(string key, T data, TimeSpan expireIn)
        {
            entries[key] = Tuple.Create((object)data, DateTime.UtcNow.Add(expireIn));
        }

        /// <summary>Returns default(T) when the key is absent or expired.</summary>
        public T GetObject<T>(string key)
        {
            Tuple<object, DateTime> entry;
            return entries.TryGetValue(key, out entry) && entry.Item2 > DateTime.UtcNow && entry.Item1 is T ? (T)entry.Item1 : default(T);
        }

        /// <summary>Returns DateTime.MinValue when the key is absent.</summary>
        public DateTime GetExpirationDate(string key)
        {
            Tuple<object, DateTime> entry;
            return entries.TryGetValue(key, out entry) ? entry.Item2 : DateTime.MinValue;
        }
    }
}
