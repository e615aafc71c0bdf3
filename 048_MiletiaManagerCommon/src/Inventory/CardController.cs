namespace Miletia.Manager.Common.Inventory
{
    /// <summary>
    /// Controller card; unlike most inventory types it has no [Serializable] attribute.
    /// </summary>
    public class CardController : Hardware
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string HardwareVersion { get; set; }
        public string Type { get; set; }
    }
}
