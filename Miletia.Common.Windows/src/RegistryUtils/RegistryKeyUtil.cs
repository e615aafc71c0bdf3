using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Miletia.Common.Windows.RegistryUtils
{
    /// <summary>
    /// Wraps an opened registry key; sub keys are opened through it and closed with it.
    /// </summary>
    public class RegistryKeyUtil : IDisposable
    {
        private readonly RegistryKey _key;

        public RegistryKeyUtil(RegistryKey key)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Name => _key.Name;

        public object GetValue(string name, object defaultValue = null)
        {
            return _key.GetValue(name, defaultValue);
        }

        /// <summary>
        /// Opens a sub key, or gives null when it does not exist.
        /// </summary>
        public RegistryKeyUtil OpenKey(string path, bool writable = false)
        {
            var key = _key.OpenSubKey(path, writable);
            return key == null ? null : new RegistryKeyUtil(key);
        }

        /// <summary>
        /// The direct sub keys that can be opened for reading.
        /// </summary>
        public IEnumerable<RegistryKeyUtil> SubKeys
        {
            get
            {
                foreach (var name in _key.GetSubKeyNames())
                {
                    var subKey = OpenKey(name);
                    if (subKey != null)
                    {
                        yield return subKey;
                    }
                }
            }
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
