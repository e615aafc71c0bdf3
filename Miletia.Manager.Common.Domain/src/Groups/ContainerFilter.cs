/*
 * Filter that holds two sub-filters and a combination value, so filters can nest into a tree.
 */
namespace Miletia.Manager.Common.Domain.Groups
{
    public class ContainerFilter : Filter
    {
        public virtual Filter FilterA { get; set; }

        public virtual Filter FilterB { get; set; }

        public virtual CombinationsFilter Combination { get; set; }
    }
}
