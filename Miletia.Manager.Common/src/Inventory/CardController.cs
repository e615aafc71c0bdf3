/*
 * Extends Hardware with four settable text properties describing a controller card, marked
 * serializable.
 */
namespace Miletia.Manager.Common.Inventory
{
    /// <summary>
    /// Controller card.
    /// </summary>
    [System.Serializable]
    public class CardController : Hardware
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string HardwareVersion { get; set; }
        /// <summary>
        /// Type is free text; nothing here validates or restricts it.
        /// </summary>
        public string Type { get; set; }
    }
}
