using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Localized strings by key, for the current UI culture and else English. Strings come from
    /// the registered extensions (the server's database) and from the JSON files of the
    /// localization folders, each named after its culture (e.g. fr.json or Plugin.fr.json) and
    /// holding an object of key/value pairs. A missing key reads as the key itself.
    /// </summary>
    public class Localization
    {
        public const string DefaultCulture = "en";

        /// <summary>
        /// Folders holding localization files; AddPluginLocalization loads one at once.
        /// </summary>
        public static readonly List<string> pathToLocalizationFiles = new List<string>();

        private static Localization _instance;

        private readonly List<ILocalizationExtension> _extensions = new List<ILocalizationExtension>();
        private readonly ConcurrentDictionary<ILocalizationExtension, ConcurrentDictionary<string, IDictionary<string, string>>> _extensionStrings =
            new ConcurrentDictionary<ILocalizationExtension, ConcurrentDictionary<string, IDictionary<string, string>>>();
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _fileStrings =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private Localization()
        {
            this.AddPluginLocalization(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization"));
        }

        public static Localization Instance => LazyInitializer.EnsureInitialized(ref _instance, () => new Localization());

        public string this[string key] => this.TryGetValue(key, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out var value) ? value : key;

        public bool Contains(string key)
        {
            return this.TryGetValue(key, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out _);
        }

        /// <summary>
        /// Loads the localization files of the folder; a missing folder is ignored.
        /// </summary>
        public void AddPluginLocalization(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(directory, "*.json"))
            {
                var culture = Path.GetFileNameWithoutExtension(file).Split('.').Last();
                var strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
                var target = this._fileStrings.GetOrAdd(culture, c => new ConcurrentDictionary<string, string>());
                foreach (var pair in strings)
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }

        public void RegisterExtension(ILocalizationExtension extension)
        {
            lock (this._extensions)
            {
                if (!this._extensions.Contains(extension))
                {
                    this._extensions.Add(extension);
                }
            }
            this.ReloadExtensionLocalizations(extension);
        }

        /// <summary>
        /// Forgets the strings read from the extension, so they are read again when next needed.
        /// </summary>
        public void ReloadExtensionLocalizations(ILocalizationExtension extension)
        {
            this._extensionStrings[extension] = new ConcurrentDictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// JavaScript defining "localization", the strings of the first culture given that holds
        /// each key, then of English.
        /// </summary>
        public string GetLocalizationScript(IList<string> cultures)
        {
            var strings = new Dictionary<string, string>();
            foreach (var culture in cultures.Concat(new[] { DefaultCulture }).Reverse())
            {
                foreach (var pair in this.GetStrings(culture))
                {
                    strings[pair.Key] = pair.Value;
                }
            }
            return "var localization = " + JsonConvert.SerializeObject(strings) + ";";
        }

        public static string Format(string key, params object[] args)
        {
            var text = Instance[key];
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        public static string Format(DateTime date, string format)
        {
            return date.ToString(format, CultureInfo.CurrentUICulture);
        }

        public static bool TryGet(string key, out string value)
        {
            return Instance.TryGetValue(key, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out value);
        }

        private bool TryGetValue(string key, string culture, out string value)
        {
            value = null;
            if (key == null)
            {
                return false;
            }
            foreach (var name in new[] { culture, DefaultCulture })
            {
                foreach (var strings in this.GetSources(name))
                {
                    if (strings.TryGetValue(key, out value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The strings of the culture from each extension, in registration order, then from files.
        /// </summary>
        private IEnumerable<IDictionary<string, string>> GetSources(string culture)
        {
            ILocalizationExtension[] extensions;
            lock (this._extensions)
            {
                extensions = this._extensions.ToArray();
            }
            foreach (var extension in extensions)
            {
                var cache = this._extensionStrings.GetOrAdd(extension, e => new ConcurrentDictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase));
                yield return cache.GetOrAdd(culture, extension.GetLocalizations) ?? new Dictionary<string, string>();
            }
            if (this._fileStrings.TryGetValue(culture, out var fileStrings))
            {
                yield return fileStrings;
            }
        }

        private IDictionary<string, string> GetStrings(string culture)
        {
            var strings = new Dictionary<string, string>();
            foreach (var pair in this.GetSources(culture).SelectMany(x => x))
            {
                if (!strings.ContainsKey(pair.Key))
                {
                    strings.Add(pair.Key, pair.Value);
                }
            }
            return strings;
        }
    }
}
