/*
 * A sort entry that orders by an NHibernate projection, ascending by default. A null projection
 * throws ArgumentNullException.
 */
using System;
using NHibernate.Criterion;

namespace Miletia.Dao.Grids
{
  public class ProjectionSorter : Sorter
  {
    public IProjection Projection { get; }

    public ProjectionSorter(IProjection projection, SortOrder order = SortOrder.Ascending)
      : base(order)
    {
      if (projection == null)
        throw new ArgumentNullException("projection");

      Projection = projection;
    }
  }
}
