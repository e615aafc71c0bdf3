/*
 * Holds the IP addresses reported for one network adapter, as a string array.
 */
namespace Miletia.Common.Windows
{
    public class NetworkAdapterConfiguration
    {
        public string[] IPAddress { get; set; }
    }
}
