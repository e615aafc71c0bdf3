namespace Miletia.Common.Windows.Models
{
    /// <summary>
    /// Describes one temperature sensor reading (thermal zone or disk), in degrees Celsius.
    /// </summary>
    public class TemperatureInfo
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
    }
}
