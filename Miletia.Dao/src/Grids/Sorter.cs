/*
 * Base for sort entries; it holds only an immutable sort direction, ascending by default.
 */
using NHibernate.Criterion;

namespace Miletia.Dao.Grids
{
  public abstract class Sorter
  {
    public SortOrder Order { get; }

    protected Sorter(SortOrder order = SortOrder.Ascending)
    {
      Order = order;
    }
  }
}
