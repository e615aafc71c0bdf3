/*
 * Plain named group, not an entity, holding a list of GroupFilter leaves.
 */
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Groups
{
    public class GroupFilters : IGroup
    {
        public string Name { get; set; }

        public IList<GroupFilter> Filters { get; set; }
    }
}
