/*
 * A sort entry that orders by a named property, ascending by default. A null, empty or whitespace
 * name throws ArgumentNullException.
 */
using System;
using NHibernate.Criterion;

namespace Miletia.Dao.Grids
{
  public class PropertySorter : Sorter
  {
    public string Property { get; }

    public PropertySorter(string property, SortOrder order = SortOrder.Ascending)
      : base(order)
    {
      if (string.IsNullOrWhiteSpace(property))
        throw new ArgumentNullException("property");

      Property = property;
    }
  }
}
