/*
 * Leaf filter storing a property name, a value and a combination, all as strings.
 */
namespace Miletia.Manager.Common.Domain.Groups
{
    public class GroupFilter : Filter
    {
        public virtual string Property { get; set; }

        public virtual string Value { get; set; }

        public virtual string Combination { get; set; }
    }
}
