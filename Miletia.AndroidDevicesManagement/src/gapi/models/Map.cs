/*
 * String-keyed dictionary wrapper that is lenient on both access paths: reading a missing key
 * returns default(T), and writing under a blank key is silently ignored. Enumeration yields the
 * stored pairs. It is serialized to and from a JSON object by MapConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    public class Map<T> : IEnumerable<KeyValuePair<String, T>>
    {
        private readonly IDictionary<String, T> _data = new Dictionary<String, T>();

        [JsonIgnore]
        public String[] Keys { get { return _data.Keys.ToArray(); } }

        public T this[String key]
        {
            // A missing key and a stored default can't be told apart: for Map<Int32>, both give 0.
            // A null key makes the dictionary's TryGetValue throw ArgumentNullException.
            get { return _data.TryGetValue(key, out var result) ? result : default(T); }
            set
            {
                // A null, empty or whitespace key drops the write without any error.
                if (!String.IsNullOrWhiteSpace(key))
                {
                    _data[key] = value;
                }
            }
        }

        public IEnumerator<KeyValuePair<String, T>> GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
