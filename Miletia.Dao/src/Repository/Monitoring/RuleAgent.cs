/*
 * Holds an integer id plus host name and IP address strings, all settable.
 */
namespace Miletia.Dao.Repository.Monitoring
{
    public class RuleAgent
    {
        public int Id { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
    }
}
