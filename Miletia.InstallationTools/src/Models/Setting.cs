/*
 * Base of add and remove entries; merging matches them by exact Key.
 */
namespace Miletia.InstallationTools.Models
{
    public abstract class Setting
    {
        /// <summary>
        /// Configuration key
        /// </summary>
        public string Key { get; set; }
    }
}
