using Newtonsoft.Json;

namespace Miletia.Common.Utils.Converters
{
    /// <summary>
    /// Shared Json converters
    /// </summary>
    public static class Converters
    {
        /// <summary>
        /// Writes a System.Version as its text, e.g. "1.2.3.4", and reads it back.
        /// </summary>
        public static readonly JsonConverter Version = new Newtonsoft.Json.Converters.VersionConverter();
    }
}
