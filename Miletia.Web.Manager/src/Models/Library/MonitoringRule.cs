namespace Miletia.Web.Manager.Models.Library
{
    public class MonitoringRule
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
