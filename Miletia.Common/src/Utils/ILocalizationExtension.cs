using System.Collections.Generic;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Source of localized strings, such as the server's database.
    /// </summary>
    public interface ILocalizationExtension
    {
        /// <summary>
        /// All strings of the culture (two-letter name), by key.
        /// </summary>
        IDictionary<string, string> GetLocalizations(string culture);
    }
}
