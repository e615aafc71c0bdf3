using System.Text.RegularExpressions;

namespace Miletia.Web.Manager
{
    /// <summary>
    /// Constant values of the web manager.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Finds a Guid (group "guid") inside a text such as an agent's generated hash.
        /// </summary>
        public static readonly Regex GUID_REGEX = new Regex(@"(?<guid>[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})");

        /// <summary>
        /// Role names, as AccountManager creates them.
        /// </summary>
        public static class VisualisationRole
        {
            public const string ACCOUNTER_MANAGE = "accounter_manage";
        }
    }
}
