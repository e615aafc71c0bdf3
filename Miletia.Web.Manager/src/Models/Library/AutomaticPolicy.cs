using Miletia.Common.AutomaticPolicies;

namespace Miletia.Web.Manager.Models.Library
{
    public class AutomaticPolicy
    {
        public int Id { get; set; }
        public TriggerType Type { get; set; }
        public string Name { get; set; }
    }
}
